/*
 * Carries fleet management traffic both ways between an administrator device and its peers:
 * remote-session answers, screenshot previews, account lists, HWID resets, diagnostics, log tails,
 * support commands and pushed update bundles. The requesting side reserves a pending entry under a
 * fresh correlation id in the dictionary for that request kind, seals an authenticated payload to
 * the peer, then races the entry's completion against a timeout and removes the entry afterwards.
 * Receiver handlers check the sender against enrolled management fingerprints (or, for
 * screenshots, an active View session), open the authentication envelope, parse a strictly
 * versioned binary body and send a sealed reply that carries the same correlation id. Reply
 * handlers decode that body, take the pending entry that matches the id and sender, and complete
 * it, zeroing token and image buffers whose ownership did not pass to a result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using Quarivio.Core.Logging;
using Quarivio.Core.Remote;

namespace Quarivio.Core.Fleet
{
    public partial class FleetSupport : IDisposable
    {
        /// <summary>
        /// Completes a pending remote-session request from the receiver's answer. The frame must
        /// decode, its Granted flag must equal expectedGranted, and the correlation id must name a
        /// pending session request from this same sender; anything else is dropped silently and the
        /// waiting caller ends at its own timeout. The finally block zeroes whatever token and
        /// media salt the frame still references on every exit path, so the token is detached from
        /// the frame before it is handed to a result.
        /// </summary>
        private void HandleSessionResponse(OpenedFleetPacket packet, bool expectedGranted)
        {
            SessionResponseFrame frame = null;
            try
            {
                // The encrypted, role/device-bound transaction envelope is the
                // complete authentication boundary.
                if (!TryDecodeSessionResponseV2(packet.Plaintext, out frame) ||
                    frame.Granted != expectedGranted)
                    return;
                PendingPeerRequest<SessionRequestResult> pending;
                if (!TryTakeExpectedPending(_pendingSessions, frame.CorrelationId,
                    packet.SenderDeviceId, out pending))
                    return;

                // A denial or cancel has no authorization object. A grant is
                // accepted only when it remains inside the requested duration
                // and permission bounds; a malicious or stale peer cannot upgrade
                // an approved view-only request into a control session.
                if (frame.Granted &&
                    (pending.RequestedDurationMinutes <= 0 ||
                     frame.DurationMinutes > pending.RequestedDurationMinutes ||
                     frame.GrantedPermissions == RemotePermissions.None ||
                     (frame.GrantedPermissions & ~pending.RequestedPermissions) !=
                     RemotePermissions.None))
                {
                    // The rejected grant's token is zeroed and detached here, so neither the
                    // denial result below nor the finally block touches it again.
                    if (frame.Token != null)
                    {
                        Array.Clear(frame.Token, 0, frame.Token.Length);
                        frame.Token = null;
                    }
                    // Worked example: a request for View and Control over 30 minutes accepts a
                    // View-only grant of 20 minutes. A 45-minute grant fails the duration test,
                    // and a Control grant against a View-only request leaves Control in
                    // GrantedPermissions & ~RequestedPermissions, so both end here as a denial
                    // with zero duration. A RequestedDurationMinutes of zero or less makes every
                    // grant fail.
                    pending.Completion.TrySetResult(new SessionRequestResult
                    {
                        DeviceId = packet.SenderDeviceId,
                        Granted = false,
                        GrantedPermissions = RemotePermissions.None,
                        Duration = TimeSpan.Zero,
                        Detail = "Receiver returned a grant outside the requested consent bounds"
                    });
                    return;
                }

                // A media session is opened only for an accepted grant that carries media details
                // and includes View. The token and salt arrays are passed as they are; the token
                // then also goes into the result, while the salt is zeroed by the finally block
                // when this handler returns. A sender missing from discovery skips the media
                // session, but the grant is still reported.
                if (frame.Granted && frame.HasMedia &&
                    (frame.GrantedPermissions & RemotePermissions.View) != 0)
                {
                    var peer = _discovery.GetPeerById(packet.SenderDeviceId);
                    if (peer != null)
                        OpenAdminMediaSession(peer, frame.MediaPort, frame.MediaSalt,
                            frame.MediaCandidates, frame.Token,
                            frame.GrantedPermissions);
                }

                // For a denial or cancel the result carries no token, no permissions and zero
                // duration, whatever the frame contained; the frame's own token on that path is
                // left for the finally block to zero.
                var result = new SessionRequestResult
                {
                    DeviceId = packet.SenderDeviceId,
                    Granted = frame.Granted,
                    Detail = frame.Detail,
                    Duration = frame.Granted
                        ? TimeSpan.FromMinutes(frame.DurationMinutes)
                        : TimeSpan.Zero,
                    GrantedPermissions = frame.Granted
                        ? frame.GrantedPermissions
                        : RemotePermissions.None,
                    Token = frame.Granted ? frame.Token : null
                };
                // Ownership of an approved token transfers exactly once.
                // If this response is a duplicate or arrives after timeout,
                // scrub the unconsumed transaction-bound capability here.
                if (frame.Granted) frame.Token = null;
                // TrySetResult returns false when the completion has already finished, for example
                // after a timeout or an earlier duplicate response; the token then has no owner
                // and is zeroed here. On success the waiting caller owns it.
                if (!pending.Completion.TrySetResult(result) && result.Token != null)
                {
                    Array.Clear(result.Token, 0, result.Token.Length);
                    result.Token = null;
                }
                return;
            }
            catch (Exception ex)
            {
                // Parse failures are only logged; the logger call is guarded too, so a logging
                // failure cannot escape the handler.
                try { EventLogger.Instance.Warning("RemoteSupport", "Session response parse failed: " + ex.Message); } catch { }
            }
            finally
            {
                if (frame?.Token != null)
                    Array.Clear(frame.Token, 0, frame.Token.Length);
                if (frame?.MediaSalt != null)
                    Array.Clear(frame.MediaSalt, 0, frame.MediaSalt.Length);
            }
        }

        // ---- Admin view screen ----------------------------------------

        private void HandleScreenshotRequest(OpenedFleetPacket packet, IPEndPoint source)
        {
            // Answers a screenshot request only while this device has an active session whose
            // permissions include View; the fingerprint enrollment check used by the other
            // management requests is not consulted here. The request body must be exactly 12
            // bytes: version 2 as an int32, then a positive int64 correlation id, with nothing
            // after it. Any exception, including one thrown by the encoder, ends the handler
            // without a reply.
            try
            {
                RemotePermissions held;
                if (!HasActiveSession(out held) || (held & RemotePermissions.View) == 0)
                    return;
                long correlationId;
                using (var r = new BinaryReader(new MemoryStream(
                           packet.Plaintext, writable: false), Encoding.UTF8))
                {
                    if (r.ReadInt32() != 2 ||
                        (correlationId = r.ReadInt64()) <= 0 ||
                        r.BaseStream.Position != r.BaseStream.Length)
                        return;
                }
                // A capture that fails, is empty or exceeds MaxScreenshotBytes is answered as not
                // captured, with no image and the detail "Capture failed", which is the
                // combination EncodeScreenshotResponseV2 accepts for a failure.
                var jpg = TryCaptureJpeg();
                bool captured = jpg != null && jpg.Length > 0 &&
                                jpg.Length <= MaxScreenshotBytes;
                if (!captured) jpg = null;
                var resp = EncodeScreenshotResponseV2(
                    correlationId, captured, jpg,
                    captured ? "OK" : "Capture failed");
                // The reply goes back only when the sender is still known to discovery with a
                // public key; otherwise nothing is sent and the requester ends at its timeout.
                var peer = _discovery.GetPeerById(packet.SenderDeviceId);
                if (peer != null && peer.StaticPublicBlob != null)
                    SendInnerAsync(peer, FleetMessageKind.ScreenshotResponse, resp);
            }
            catch { }
        }

        /// <summary>Versioned correlated screenshot response. Payload is opaque bytes; no per-frame token or engine text is introduced.</summary>
        private static byte[] EncodeScreenshotResponseV2(long correlationId, bool captured,
            byte[] jpeg, string detail)
        {
            // Inconsistent arguments are rejected before anything is written: a captured response
            // needs 1 to MaxScreenshotBytes image bytes and a failure must carry no image. Layout:
            // int32 version 2, int64 correlation id, one flag byte (1 captured, 0 not), int32
            // image length (0 on failure), the image bytes, then the detail through
            // WriteBoundedUtf8 with empty text allowed.
            if (correlationId <= 0 ||
                (captured && (jpeg == null || jpeg.Length <= 0 || jpeg.Length > MaxScreenshotBytes)) ||
                (!captured && jpeg != null))
                throw new InvalidDataException("Invalid screenshot response.");
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms, Encoding.UTF8))
            {
                bw.Write(2);
                bw.Write(correlationId);
                bw.Write(captured ? (byte)1 : (byte)0);
                bw.Write(captured ? jpeg.Length : 0);
                if (captured) bw.Write(jpeg);
                WriteBoundedUtf8(bw, detail ?? string.Empty,
                    MaxSessionDetailBytes, allowEmpty: true);
                return ms.ToArray();
            }
        }

        /// <summary>Strictly parses V2 after the authenticated transaction envelope opens it; every bound is checked with no trailing bytes accepted.</summary>
        private static bool TryDecodeScreenshotResponseV2(byte[] payload,
            out long correlationId, out bool captured, out byte[] jpeg, out string detail)
        {
            correlationId = 0;
            captured = false;
            jpeg = null;
            detail = null;
            try
            {
                // The shortest valid payload is 19 bytes: 4 for the version, 8 for the correlation
                // id, 1 flag byte, 4 for the length and 2 that the length check below also holds
                // back for the detail field.
                if (payload == null || payload.Length < 4 + 8 + 1 + 4 + 2)
                    return false;
                using (var br = new BinaryReader(new MemoryStream(payload, false),
                    Encoding.UTF8))
                {
                    if (br.ReadInt32() != 2)
                        return false;
                    correlationId = br.ReadInt64();
                    byte flag = br.ReadByte();
                    if (flag > 1)
                        return false;
                    captured = flag == 1;
                    int length = br.ReadInt32();
                    // The length must agree with the flag (positive when captured, zero
                    // otherwise), stay within MaxScreenshotBytes and leave at least 2 bytes after
                    // it. Example: a 30,000-byte payload has 17 bytes consumed at this point, so
                    // at most 30,000 - 17 - 2 = 29,981 image bytes are accepted.
                    if (length < 0 || length > MaxScreenshotBytes ||
                        (captured && length <= 0) || (!captured && length != 0) ||
                        length > br.BaseStream.Length - br.BaseStream.Position - 2)
                        return false;
                    // A null from ReadExact for a non-zero length is rejected on the next line.
                    jpeg = length == 0 ? null : ReadExact(br, length);
                    if (length > 0 && jpeg == null) return false;
                    // The correlation id is checked only after the full parse. On this failure
                    // path and in the catch block the image is zeroed before false is returned, so
                    // a caller never receives a partly validated buffer.
                    if (!TryReadBoundedUtf8(br, MaxSessionDetailBytes, allowEmpty: true,
                            out detail) ||
                        br.BaseStream.Position != br.BaseStream.Length ||
                        correlationId <= 0)
                    {
                        if (jpeg != null) Array.Clear(jpeg, 0, jpeg.Length);
                        jpeg = null;
                        return false;
                    }
                    return true;
                }
            }
            catch
            {
                if (jpeg != null) Array.Clear(jpeg, 0, jpeg.Length);
                jpeg = null;
                return false;
            }
        }

        /// <summary>
        /// Hands a decoded screenshot to the request waiting under its correlation id from the same
        /// sender. The local jpeg variable tracks the buffer this method still owns: it is set to
        /// null once the buffer moves into the result, so the finally block zeroes the image only
        /// on paths where it was never handed on.
        /// </summary>
        private void HandleScreenshotResponse(OpenedFleetPacket packet)
        {
            byte[] jpeg = null;
            try
            {
                long correlationId;
                bool captured;
                string detail;
                if (!TryDecodeScreenshotResponseV2(packet.Plaintext, out correlationId,
                        out captured, out jpeg, out detail))
                    return;
                PendingPeerRequest<ScreenshotResult> pending;
                if (!TryTakeExpectedPending(_pendingScreenshots, correlationId,
                        packet.SenderDeviceId, out pending))
                    return;
                var result = new ScreenshotResult
                {
                    DeviceId = packet.SenderDeviceId,
                    JpegBytes = jpeg,
                    Captured = captured,
                    Detail = detail
                };
                jpeg = null;
                // A completion that has already finished, such as one whose request timed out,
                // rejects the result; the image then belongs to nobody and is zeroed here.
                if (!pending.Completion.TrySetResult(result) && result.JpegBytes != null)
                {
                    Array.Clear(result.JpegBytes, 0, result.JpegBytes.Length);
                    result.JpegBytes = null;
                }
                return;
            }
            catch { return; }
            finally
            {
                // Successful ownership also transfers to Completion. This
                // clear covers malformed, duplicate, and late frames only.
                if (jpeg != null) Array.Clear(jpeg, 0, jpeg.Length);
            }
        }

        /// <summary>Encodes at most 16 well-formed IPv4/IPv6 candidates of type 0 or 1; malformed entries are skipped.</summary>
        private static void WriteCandidateListStrict(BinaryWriter bw, IReadOnlyList<IceCandidate> candidates)
        {
            // Only accepted candidates count toward the cap of 16, so invalid entries early in the
            // list do not crowd out later valid ones, and the count byte written below always
            // equals the number of entries that follow.
            var valid = new List<IceCandidate>();
            if (candidates != null)
            {
                for (int i = 0; i < candidates.Count && valid.Count < 16; i++)
                {
                    var candidate = candidates[i];
                    if (candidate?.Ip == null || candidate.Port == 0 ||
                        (candidate.Type != 0 && candidate.Type != 1))
                        continue;
                    var bytes = candidate.Ip.GetAddressBytes();
                    if (bytes.Length != 4 && bytes.Length != 16) continue;
                    valid.Add(candidate);
                }
            }
            // Per-entry layout: type byte, address length byte (4 or 16), the address bytes, then
            // the port. TryReadCandidateListStrict reads the port as an unsigned 16-bit value, so
            // both sides must keep that width.
            bw.Write((byte)valid.Count);
            foreach (var candidate in valid)
            {
                var bytes = candidate.Ip.GetAddressBytes();
                bw.Write(candidate.Type);
                bw.Write((byte)bytes.Length);
                bw.Write(bytes);
                bw.Write(candidate.Port);
            }
        }
        /// <summary>
        /// Reads the list written by WriteCandidateListStrict under the same limits: at most 16
        /// entries, type 0 or 1, 4- or 16-byte addresses and a non-zero port. Any violation returns
        /// false at once; the out list may then already hold earlier entries and is not meant to be
        /// used. A read past the end throws from BinaryReader, and that exception is left to the
        /// caller.
        /// </summary>
        private static bool TryReadCandidateListStrict(BinaryReader br,
            out List<IceCandidate> candidates)
        {
            candidates = new List<IceCandidate>();
            int count = br.ReadByte();
            if (count > 16) return false;
            for (int i = 0; i < count; i++)
            {
                byte type = br.ReadByte();
                int length = br.ReadByte();
                if ((type != 0 && type != 1) || (length != 4 && length != 16))
                    return false;
                var bytes = ReadExact(br, length);
                if (bytes == null) return false;
                ushort port = br.ReadUInt16();
                if (port == 0) return false;
                // An exception from the IPAddress constructor becomes a plain false, so a bad
                // address is reported the same way as the other checks.
                try
                {
                    candidates.Add(new IceCandidate
                    {
                        Type = type,
                        Ip = new IPAddress(bytes),
                        Port = port
                    });
                }
                catch { return false; }
            }
            return true;
        }

        /// <summary>Captures the primary screen at progressively smaller size and JPEG quality until the blob fits the 48 KB cap <see cref="MaxScreenshotBytes"/>.</summary>
        private static byte[] TryCaptureJpeg()
        {
            try
            {
                // WPF reports the primary screen size in device-independent units; it is converted
                // to physical pixels with the desktop DPI for the bitmap and CopyFromScreen.
                float dpiX, dpiY;
                using (var dg = Graphics.FromHwnd(IntPtr.Zero)) { dpiX = dg.DpiX; dpiY = dg.DpiY; }
                // Example: a primary screen of 1920 by 1080 units at 144 DPI gives 1920 x 144 / 96
                // = 2880 by 1620 pixels.
                int w = (int)Math.Round(SystemParameters.PrimaryScreenWidth * dpiX / 96.0);
                int h = (int)Math.Round(SystemParameters.PrimaryScreenHeight * dpiY / 96.0);
                if (w <= 0 || h <= 0) return null;
                // The full-resolution capture is taken once; only the downscaled copies are
                // re-encoded on each step.
                using (var bmp = new Bitmap(w, h))
                {
                    using (var g = Graphics.FromImage(bmp))
                        g.CopyFromScreen(System.Drawing.Point.Empty, System.Drawing.Point.Empty, new System.Drawing.Size(w, h));

                    // Without a JPEG encoder there is no preview; null is returned and the caller
                    // sends a capture failure.
                    var jpegCodec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.MimeType == "image/jpeg");
                    if (jpegCodec == null) return null;

                    // Each step lowers both the preview width and the JPEG quality; null if even the smallest step exceeds the cap.
                    var scales = new[] { 1280, 1024, 800, 640, 480 };
                    var qualities = new long[] { 42, 36, 30, 24, 18 };
                    for (int step = 0; step < scales.Length; step++)
                    {
                        // The target width never exceeds the capture width, and the height keeps
                        // the aspect ratio, with the product computed in 64 bits. For a 2880 by
                        // 1620 capture, step 0 gives 1280 by 1280 x 1620 / 2880 = 720 at quality
                        // 42; a screen 1024 pixels wide yields 1024 at both step 0 and step 1, so
                        // those two steps differ only in quality.
                        int targetW = Math.Min(scales[step], w);
                        int targetH = Math.Max(1, (int)(((long)targetW * h) / Math.Max(1, w)));
                        using (var resized = new Bitmap(targetW, targetH))
                        {
                            using (var rg = Graphics.FromImage(resized))
                            {
                                rg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                rg.DrawImage(bmp, 0, 0, targetW, targetH);
                            }
                            using (var qp = new EncoderParameters(1))
                            using (var qpe = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, qualities[step]))
                            using (var ms = new MemoryStream())
                            {
                                qp.Param[0] = qpe;
                                resized.Save(ms, jpegCodec, qp);
                                // The first encoding that fits the cap is returned; the stream
                                // length is compared before the array is copied.
                                if (ms.Length <= MaxScreenshotBytes) return ms.ToArray();
                            }
                        }
                    }
                    return null;
                }
            }
            catch { return null; }
        }

        /// <summary>Ask a peer's local Quarivio engine for its current list of accounts + role summary.</summary>
        public async Task<FleetUserReport> RequestUserListAsync(FleetPeer peer, TimeSpan timeout)
        {
            // Null is returned without sending when the peer cannot be addressed, the timeout is
            // not positive, no fresh administrator lease is held, no pairwise key is found or no
            // correlation id can be reserved.
            if (peer == null || peer.StaticPublicBlob == null || timeout <= TimeSpan.Zero) return null;
            if (!HasFreshAdministratorLease()) return null;
            var peerKey = LookupPeerKey(peer);
            if (peerKey == null) return null;
            long corr;
            PendingPeerRequest<FleetUserReport> pending;
            if (!TryReservePending(_pendingUserReports, peer.DeviceId,
                    out corr, out pending))
                return null;
            try
            {
                byte[] inner;
                using (var ms = new MemoryStream())
                using (var bw = new BinaryWriter(ms, Encoding.UTF8))
                {
                    // The request body is 12 bytes: int32 version 1 and the reserved correlation
                    // id, which HandleUserCredentialQuery reads back and echoes in its report.
                    bw.Write(1);
                    bw.Write(corr);
                    inner = ms.ToArray();
                }
                var envelope = WrapWithAuth(peerKey, FleetMessageKind.UserCredentialQuery,
                    peer.DeviceId, inner);
                var sealed_ = FleetProtocol.Seal(_identity, peer.StaticPublicBlob,
                    FleetMessageKind.UserCredentialQuery, envelope, SharedPhraseBytes());
                // A failed dispatch returns null at once; the finally block still removes the
                // reserved entry.
                if (!await DispatchAsync(peer, sealed_).ConfigureAwait(false)) return null;

                // The result comes from HandleUserCredentialReport completing the pending entry.
                // If the delay finishes first, null is returned and the entry is removed below, so
                // a later report finds nothing to complete.
                var winner = await Task.WhenAny(pending.Completion.Task,
                    Task.Delay(timeout)).ConfigureAwait(false);
                return winner == pending.Completion.Task
                    ? pending.Completion.Task.Result : null;
            }
            catch { return null; }
            finally
            {
                // Removing the entry on every exit keeps the dictionary from holding requests
                // whose caller has stopped waiting.
                PendingPeerRequest<FleetUserReport> ignored;
                _pendingUserReports.TryRemove(corr, out ignored);
            }
        }

        /// <summary>Ask a peer to reset a local account's HWID binding.</summary>
        public async Task<ResetHwidResult> RequestResetUserHwidAsync(FleetPeer peer, string username, TimeSpan timeout)
        {
            // Failures come back as a ResetHwidResult with Executed at its default and a reason in
            // Detail, never as null, so callers can show why the reset did not happen.
            var result = new ResetHwidResult
            {
                DeviceId = peer?.DeviceId,
                Username = username
            };
            if (peer == null || peer.StaticPublicBlob == null)
            {
                result.Detail = "Peer not addressable";
                return result;
            }
            // Remote user mutation handlers are still live-only and not
            // durably anti-replayed. Do not create an administrator lease or
            // send an authenticated transaction until that invariant is met.
            if (!DurableManagementMutationsEnabled)
            {
                // DurableManagementMutationsEnabled is fixed to false, so every call for an
                // addressable peer returns here; the lease check, key lookup and send below are
                // not reached.
                result.Detail = "Remote identity reset is disabled until durable anti-replay state is provisioned";
                return result;
            }
            if (!HasFreshAdministratorLease())
            {
                result.Detail = "Fresh administrator authentication required";
                return result;
            }

            var peerKey = LookupPeerKey(peer);
            if (peerKey == null)
            {
                result.Detail = "Peer authentication unavailable";
                return result;
            }
            long corr;
            PendingPeerRequest<ResetHwidResult> pending;
            if (!TryReservePending(_pendingResets, peer.DeviceId, out corr, out pending))
            {
                result.Detail = "Could not reserve a secure request";
                return result;
            }

            // Body: int32 version 1, int64 correlation id, then the username as a length-prefixed
            // string; null is sent as an empty string, which the receiver answers as not found.
            byte[] inner;
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms, Encoding.UTF8))
            {
                bw.Write(1);
                bw.Write(corr);
                bw.Write(username ?? string.Empty);
                inner = ms.ToArray();
            }
            var envelope = WrapWithAuth(peerKey, FleetMessageKind.ResetUserHwidRequest,
                peer.DeviceId, inner);
            var sealed_ = FleetProtocol.Seal(_identity, peer.StaticPublicBlob,
                FleetMessageKind.ResetUserHwidRequest, envelope, SharedPhraseBytes());
            // The pending entry is removed after the wait whichever task won, so an ack arriving
            // after the timeout finds nothing to complete.
            await DispatchAsync(peer, sealed_).ConfigureAwait(false);
            var winner = await Task.WhenAny(pending.Completion.Task,
                Task.Delay(timeout)).ConfigureAwait(false);
            PendingPeerRequest<ResetHwidResult> removed;
            _pendingResets.TryRemove(corr, out removed);
            if (winner == pending.Completion.Task) return pending.Completion.Task.Result;
            result.Detail = "Timeout";
            return result;
        }

        // ---- Receiver side handlers -----------------------------------

        private void HandleUserCredentialQuery(OpenedFleetPacket packet, IPEndPoint source)
        {
            // Builds this device's account summary for an enrolled administrator. The sender must
            // pass the fingerprint check and the authentication envelope must open; the body must
            // start with version 1 and a correlation id that is echoed back. Only usernames,
            // roles, lock state, whether an HWID is bound and the last login are reported; the
            // bound HWID itself is reduced to the Claimed flag.
            try
            {
                if (!IsAuthorizedSender(packet.SenderDeviceId, RemotePermissions.SystemInfo)) return;
                HardwareIdentity id; byte[] innerPayload;
                if (!TryUnwrapAuth(packet, out innerPayload, out id)) return;

                long corr;
                using (var br = new BinaryReader(new MemoryStream(innerPayload), Encoding.UTF8))
                {
                    if (br.ReadInt32() != 1) return;
                    corr = br.ReadInt64();
                }

                var db = QuarivioEngine.Users;
                var report = new FleetUserReport
                {
                    DeviceId = _identity.DeviceId,
                    DeviceName = _identity.DeviceName ?? Environment.MachineName
                };
                // Without a user database the report still goes out, with an empty user list.
                if (db != null)
                {
                    foreach (var u in db.ListUsers())
                    {
                        report.Users.Add(new FleetUserSummary
                        {
                            Username = u.Username,
                            Role = (byte)u.Role,
                            IsLocked = u.IsLocked,
                            Claimed = !string.IsNullOrEmpty(u.BoundHwid),
                            LastLoginAt = u.LastLoginAt
                        });
                    }
                }

                byte[] reportWrap;
                using (var ms = new MemoryStream())
                using (var bw = new BinaryWriter(ms, Encoding.UTF8))
                {
                    // Report layout, read field by field by TryDecodeUserCredentialReportV1:
                    // version, correlation id, device id, device name, user count, then per user
                    // the name, role byte, locked flag, claimed flag and LastLoginAt as
                    // DateTime.ToBinary.
                    bw.Write(1);
                    bw.Write(corr);
                    bw.Write(report.DeviceId ?? string.Empty);
                    bw.Write(report.DeviceName ?? string.Empty);
                    bw.Write(report.Users.Count);
                    foreach (var u in report.Users)
                    {
                        bw.Write(u.Username ?? string.Empty);
                        bw.Write(u.Role);
                        bw.Write(u.IsLocked);
                        bw.Write(u.Claimed);
                        bw.Write(u.LastLoginAt.ToBinary());
                    }
                    reportWrap = ms.ToArray();
                }
                // The reply is sealed to the sender's key as found in discovery; without a peer
                // record, public key or pairwise key the query goes unanswered.
                var peer = _discovery.GetPeerById(packet.SenderDeviceId);
                if (peer == null || peer.StaticPublicBlob == null) return;
                var peerKey = LookupPeerKey(peer);
                if (peerKey == null) return;
                var wrap = WrapWithAuth(peerKey, FleetMessageKind.UserCredentialReport,
                    peer.DeviceId, reportWrap);
                var sealed_ = FleetProtocol.Seal(_identity, peer.StaticPublicBlob,
                    FleetMessageKind.UserCredentialReport, wrap, SharedPhraseBytes());
                DispatchAsync(peer, sealed_);
            }
            catch { }
        }

        /// <summary>
        /// Accepts a user report only when its envelope opens, its body decodes with a device id
        /// equal to the sender's, and its correlation id names a pending user-list request from
        /// that sender. The reported accounts go into the registry before the waiting caller is
        /// completed.
        /// </summary>
        private void HandleUserCredentialReport(OpenedFleetPacket packet)
        {
            try
            {
                HardwareIdentity id; byte[] innerPayload;
                if (!TryUnwrapAuth(packet, out innerPayload, out id)) return;
                long corr;
                FleetUserReport r;
                if (!TryDecodeUserCredentialReportV1(innerPayload, packet.SenderDeviceId,
                        out corr, out r))
                    return;
                PendingPeerRequest<FleetUserReport> pending;
                if (!TryTakeExpectedPending(_pendingUserReports, corr,
                        packet.SenderDeviceId, out pending))
                    return;
                // Claimed accounts get a placeholder BoundHwid text because the report carries
                // only the Claimed flag, not the binding itself.
                var reg = QuarivioEngine.Registry;
                if (reg != null)
                {
                    // Feed the registry with the reported accounts.
                    var stub = r.Users.Select(u => new RegisteredUser
                    {
                        Username = u.Username,
                        Role = u.Role,
                        IsLocked = u.IsLocked,
                        LastLoginAt = u.LastLoginAt,
                        BoundHwid = u.Claimed ? "(remote)" : null
                    }).ToList();
                    reg.UpdateUsers(packet.SenderDeviceId, stub);
                }
                pending.Completion.TrySetResult(r);
            }
            catch { }
        }

        /// <summary>True when the given permissions no longer include control.</summary>
        internal static bool RequiresControlTeardown(RemotePermissions permissions)
            => (permissions & RemotePermissions.Control) == 0;

        /// <summary>
        /// Validates a report in the order HandleUserCredentialQuery writes it. The reported device
        /// id must equal the expected sender ordinally, so a peer cannot file a report under
        /// another device; names are checked with IsBoundedFleetText at 256; the user count must be
        /// 0 to 4096 and each role 0 to 3; no trailing bytes are allowed. Both out values are reset
        /// on every failure, including exceptions from reading past the end.
        /// </summary>
        internal static bool TryDecodeUserCredentialReportV1(byte[] payload,
            string expectedSenderDeviceId, out long correlationId,
            out FleetUserReport report)
        {
            correlationId = 0;
            report = null;
            try
            {
                if (payload == null || payload.Length > MaxAuthenticatedInnerBytes ||
                    !SupportSessionManager.IsValidDeviceId(expectedSenderDeviceId))
                    return false;
                using (var br = new BinaryReader(new MemoryStream(payload, false),
                    Encoding.UTF8))
                {
                    if (br.ReadInt32() != 1)
                        return false;
                    correlationId = br.ReadInt64();
                    string reportedDeviceId = br.ReadString();
                    string deviceName = br.ReadString();
                    if (correlationId <= 0 ||
                        !string.Equals(reportedDeviceId, expectedSenderDeviceId,
                            StringComparison.Ordinal) ||
                        !IsBoundedFleetText(deviceName, 256, false))
                        return false;
                    int count = br.ReadInt32();
                    // The count is checked before any user is read, so an oversized count never
                    // drives the loop; a count larger than the bytes present fails by throwing at
                    // the end of the stream, which the catch turns into false.
                    if (count < 0 || count > 4096) return false;
                    var decoded = new FleetUserReport
                    {
                        DeviceId = expectedSenderDeviceId,
                        DeviceName = deviceName
                    };
                    for (int i = 0; i < count; i++)
                    {
                        string username = br.ReadString();
                        byte role = br.ReadByte();
                        bool locked = br.ReadBoolean();
                        bool claimed = br.ReadBoolean();
                        // The timestamp is rebuilt with DateTime.FromBinary, the inverse of the
                        // ToBinary used when writing; a value FromBinary cannot accept throws and
                        // the whole report is refused by the catch.
                        DateTime lastLogin = DateTime.FromBinary(br.ReadInt64());
                        if (!IsBoundedFleetText(username, 256, false) ||
                            role > 3)
                            return false;
                        decoded.Users.Add(new FleetUserSummary
                        {
                            Username = username,
                            Role = role,
                            IsLocked = locked,
                            Claimed = claimed,
                            LastLoginAt = lastLogin
                        });
                    }
                    if (br.BaseStream.Position != br.BaseStream.Length) return false;
                    report = decoded;
                    return true;
                }
            }
            catch
            {
                correlationId = 0;
                report = null;
                return false;
            }
        }

        /// <summary>
        /// Clears a local account's HWID binding for an enrolled sender. The
        /// DurableManagementMutationsEnabled check runs before anything else, and since it returns
        /// false every request is dropped there, before the fingerprint check or envelope opening.
        /// </summary>
        private void HandleResetUserHwidRequest(OpenedFleetPacket packet, IPEndPoint source)
        {
            try
            {
                if (!DurableManagementMutationsEnabled)
                    return;
                if (!IsAuthorizedSender(packet.SenderDeviceId, RemotePermissions.Control)) return;
                HardwareIdentity id; byte[] innerPayload;
                if (!TryUnwrapAuth(packet, out innerPayload, out id)) return;
                long corr; string username;
                using (var br = new BinaryReader(new MemoryStream(innerPayload), Encoding.UTF8))
                {
                    if (br.ReadInt32() != 1) return;
                    corr = br.ReadInt64();
                    username = br.ReadString();
                }
                // Detail starts as "user not found", so an empty username or a missing user
                // database is answered with Executed false and that text.
                bool executed = false; string detail = "user not found";
                var db = QuarivioEngine.Users;
                if (db != null && !string.IsNullOrEmpty(username))
                {
                    executed = db.ResetHwidBinding(username);
                    detail = executed ? "HWID binding cleared" : "user not found";
                }

                byte[] ackWrap;
                using (var ms = new MemoryStream())
                using (var bw = new BinaryWriter(ms, Encoding.UTF8))
                {
                    // Ack layout read by HandleResetUserHwidAck: version 1, the echoed correlation
                    // id, the username, the executed flag and the detail.
                    bw.Write(1);
                    bw.Write(corr);
                    bw.Write(username ?? string.Empty);
                    bw.Write(executed);
                    bw.Write(detail ?? string.Empty);
                    ackWrap = ms.ToArray();
                }
                var peer = _discovery.GetPeerById(packet.SenderDeviceId);
                if (peer == null || peer.StaticPublicBlob == null) return;
                var peerKey = LookupPeerKey(peer);
                if (peerKey == null) return;
                var wrap = WrapWithAuth(peerKey, FleetMessageKind.ResetUserHwidAck,
                    peer.DeviceId, ackWrap);
                var sealed_ = FleetProtocol.Seal(_identity, peer.StaticPublicBlob,
                    FleetMessageKind.ResetUserHwidAck, wrap, SharedPhraseBytes());
                DispatchAsync(peer, sealed_);
                // The log line is written after the ack is dispatched, and a logging failure is
                // swallowed so it cannot affect the reply.
                try { EventLogger.Instance.Info("AdminReset", "remote HWID reset for " + username + ": " + detail); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Completes a pending reset with the peer's outcome. The result is built from the body
        /// before the pending entry is looked up; an ack whose correlation id or sender does not
        /// match a pending reset is dropped.
        /// </summary>
        private void HandleResetUserHwidAck(OpenedFleetPacket packet)
        {
            try
            {
                HardwareIdentity id; byte[] innerPayload;
                if (!TryUnwrapAuth(packet, out innerPayload, out id)) return;
                using (var br = new BinaryReader(new MemoryStream(innerPayload), Encoding.UTF8))
                {
                    if (br.ReadInt32() != 1) return;
                    long corr = br.ReadInt64();
                    string username = br.ReadString();
                    bool ok = br.ReadBoolean();
                    string detail = br.ReadString();
                    var result = new ResetHwidResult
                    {
                        DeviceId = packet.SenderDeviceId,
                        Username = username,
                        Executed = ok,
                        Detail = detail
                    };
                    PendingPeerRequest<ResetHwidResult> pending;
                    if (TryTakeExpectedPending(_pendingResets, corr, packet.SenderDeviceId,
                            out pending))
                        pending.Completion.TrySetResult(result);
                }
            }
            catch { }
        }

        // ---- Management requests: diagnostics, debug log, commands ------

        /// <summary>Largest screenshot preview sent in one response (48 KB).</summary>
        private const int MaxScreenshotBytes = 48 * 1024;
        /// <summary>Log lines sent per debug-log request at most.</summary>
        private const int MaxLogTailEntries = 500;
        /// <summary>
        /// Character limit that Bounded applies to each message in a log-tail report.
        /// </summary>
        private const int MaxLogMessageChars = 512;

        /// <summary>
        /// Remote user mutations (HWID reset) stay off until their handlers keep durable
        /// anti-replay state; both the sender and the receiver check this.
        /// </summary>
        internal static bool DurableManagementMutationsEnabled => false;

        /// <summary>A peer administrator sent this device a notification.</summary>
        public event EventHandler<string> InboundNotificationReceived;

        /// <summary>
        /// Pending requests keyed by correlation id, one dictionary per request kind, so a reply
        /// can only complete a request of its own kind. Entries are added by TryReservePending on
        /// the requesting side and removed by the requester once its wait ends.
        /// </summary>
        private readonly ConcurrentDictionary<long, PendingPeerRequest<FleetUserReport>> _pendingUserReports =
            new ConcurrentDictionary<long, PendingPeerRequest<FleetUserReport>>();
        private readonly ConcurrentDictionary<long, PendingPeerRequest<ResetHwidResult>> _pendingResets =
            new ConcurrentDictionary<long, PendingPeerRequest<ResetHwidResult>>();
        private readonly ConcurrentDictionary<long, PendingPeerRequest<DiagnosticReport>> _pendingDiagnostics =
            new ConcurrentDictionary<long, PendingPeerRequest<DiagnosticReport>>();
        private readonly ConcurrentDictionary<long, PendingPeerRequest<LogTailReport>> _pendingLogs =
            new ConcurrentDictionary<long, PendingPeerRequest<LogTailReport>>();
        private readonly ConcurrentDictionary<long, PendingPeerRequest<CommandResult>> _pendingCommands =
            new ConcurrentDictionary<long, PendingPeerRequest<CommandResult>>();

        /// <summary>Read-only engine and counter report from an enrolled peer; null on refusal or timeout.</summary>
        public Task<DiagnosticReport> RequestDiagnosticsAsync(FleetPeer peer, TimeSpan timeout)
            => RequestAuthenticatedAsync(peer, _pendingDiagnostics, FleetMessageKind.DiagnosticRequest,
                timeout, w => { });

        /// <summary>The peer's last <paramref name="lastN"/> log entries; null on refusal or timeout.</summary>
        public Task<LogTailReport> RequestLogsAsync(FleetPeer peer, int lastN, TimeSpan timeout)
        {
            // A non-positive count returns null without sending; larger counts are clamped, so a
            // request for 2000 lines asks for 500. The receiver clamps to MaxLogTailEntries again.
            if (lastN <= 0) return Task.FromResult<LogTailReport>(null);
            int count = Math.Min(lastN, MaxLogTailEntries);
            return RequestAuthenticatedAsync(peer, _pendingLogs, FleetMessageKind.LogTailRequest,
                timeout, w => w.Write(count));
        }

        /// <summary>Asks the peer to run one support command and waits for its acknowledgement.</summary>
        public async Task<CommandResult> SendCommandAsync(FleetPeer peer, SupportCommandKind kind, TimeSpan timeout)
        {
            // The lease is checked here even though RequestAuthenticatedAsync may check it again,
            // so a refused command still returns a CommandResult with this reason instead of the
            // "No acknowledgement" text used for null.
            if (!HasFreshAdministratorLease())
            {
                return new CommandResult
                {
                    DeviceId = peer?.DeviceId,
                    Command = kind,
                    Detail = "Fresh administrator authentication required",
                    At = DateTime.UtcNow
                };
            }
            CommandResult result = await RequestAuthenticatedAsync(peer, _pendingCommands,
                FleetMessageKind.CommandRequest, timeout, w => w.Write((byte)kind)).ConfigureAwait(false);
            // A null from RequestAuthenticatedAsync covers an unaddressable peer, a failed send
            // and a timeout alike, so all three are reported as no acknowledgement.
            return result ?? new CommandResult
            {
                DeviceId = peer?.DeviceId,
                Command = kind,
                Detail = "No acknowledgement",
                At = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Sends a correlated, authenticated request (version 1, correlation id, then the body
        /// <paramref name="writeBody"/> writes) and waits for the matching report from the same
        /// peer. Null when the peer is not addressable, the send fails or the wait times out.
        /// </summary>
        private async Task<T> RequestAuthenticatedAsync<T>(FleetPeer peer,
            ConcurrentDictionary<long, PendingPeerRequest<T>> pendingMap, FleetMessageKind kind,
            TimeSpan timeout, Action<BinaryWriter> writeBody) where T : class
        {
            // These guards return null before anything is reserved, so the finally block below
            // only runs for requests that hold a pending entry.
            if (peer == null || peer.StaticPublicBlob == null || timeout <= TimeSpan.Zero) return null;
            if (RequiresFreshAdminAuthorization(kind) && !HasFreshAdministratorLease()) return null;
            long corr;
            PendingPeerRequest<T> pending;
            if (!TryReservePending(pendingMap, peer.DeviceId, out corr, out pending)) return null;
            try
            {
                byte[] inner;
                using (var ms = new MemoryStream())
                using (var bw = new BinaryWriter(ms, Encoding.UTF8))
                {
                    // Every request shares the 12-byte header that TryOpenManagementRequest checks
                    // on the receiver: int32 version 1 and the correlation id, which the receiver
                    // requires to be positive. writeBody then appends the kind-specific fields,
                    // such as the int32 line count for log tails or the command byte.
                    bw.Write(1);
                    bw.Write(corr);
                    writeBody(bw);
                    inner = ms.ToArray();
                }
                if (!await SendAuthenticatedAsync(peer, kind, inner).ConfigureAwait(false)) return null;
                // The reply handler completes pending.Completion; if the delay wins, null is
                // returned and the entry is removed in finally, so a later reply finds nothing to
                // complete.
                var winner = await Task.WhenAny(pending.Completion.Task, Task.Delay(timeout)).ConfigureAwait(false);
                return winner == pending.Completion.Task ? pending.Completion.Task.Result : null;
            }
            catch { return null; }
            finally
            {
                pendingMap.TryRemove(corr, out _);
            }
        }

        /// <summary>Wraps <paramref name="inner"/> with the pairwise authentication envelope, seals and sends it.</summary>
        private async Task<bool> SendAuthenticatedAsync(FleetPeer peer, FleetMessageKind kind, byte[] inner)
        {
            // Returns false without sending when no pairwise key is found for the peer. Both the
            // authentication envelope and the key array are zeroed once the dispatch finishes or
            // throws.
            byte[] peerKey = LookupPeerKey(peer);
            if (peerKey == null) return false;
            byte[] envelope = null;
            try
            {
                envelope = WrapWithAuth(peerKey, kind, peer.DeviceId, inner);
                byte[] sealed_ = FleetProtocol.Seal(_identity, peer.StaticPublicBlob, kind, envelope, SharedPhraseBytes());
                return await DispatchAsync(peer, sealed_).ConfigureAwait(false);
            }
            finally
            {
                ClearSecret(envelope);
                ClearSecret(peerKey);
            }
        }

        /// <summary>
        /// Opens a management request from an enrolled administrator: the fingerprint check,
        /// the authentication envelope and the version/correlation header. The reader is left
        /// positioned at the request body.
        /// </summary>
        private bool TryOpenManagementRequest(OpenedFleetPacket packet, out FleetPeer peer,
            out long correlationId, out BinaryReader body)
        {
            // The outs are reset first so every false return leaves them null or zero. On true the
            // caller owns the reader and must dispose it; on false it has already been disposed.
            peer = null; correlationId = 0; body = null;
            if (!IsAuthorizedSender(packet.SenderDeviceId, RemotePermissions.SystemInfo)) return false;
            HardwareIdentity id; byte[] inner;
            if (!TryUnwrapAuth(packet, out inner, out id)) return false;
            var reader = new BinaryReader(new MemoryStream(inner, false), Encoding.UTF8);
            // The 12-byte minimum (4-byte version plus 8-byte id) is checked before reading, so a
            // short payload fails by comparison instead of by an end-of-stream exception.
            if (inner.Length < 12 || reader.ReadInt32() != 1 || (correlationId = reader.ReadInt64()) <= 0)
            {
                reader.Dispose();
                return false;
            }
            // The reply target is the sender's discovery record; a sender without a public key is
            // refused here even though its envelope opened, since no reply could be sealed to it.
            peer = _discovery.GetPeerById(packet.SenderDeviceId);
            if (peer == null || peer.StaticPublicBlob == null) { reader.Dispose(); return false; }
            body = reader;
            return true;
        }

        /// <summary>Opens a management report and takes the pending request it answers.</summary>
        private bool TryOpenManagementReport<T>(OpenedFleetPacket packet,
            ConcurrentDictionary<long, PendingPeerRequest<T>> pendingMap,
            out PendingPeerRequest<T> pending, out BinaryReader body)
        {
            // Reports get no fingerprint check here: the envelope must open and the correlation id
            // must name a pending request of this kind from the same sender, and such entries
            // exist only for requests this device sent. On success the reader is positioned at the
            // body and owned by the caller.
            pending = null; body = null;
            HardwareIdentity id; byte[] inner;
            if (!TryUnwrapAuth(packet, out inner, out id)) return false;
            var reader = new BinaryReader(new MemoryStream(inner, false), Encoding.UTF8);
            long corr;
            if (inner.Length < 12 || reader.ReadInt32() != 1 || (corr = reader.ReadInt64()) <= 0 ||
                !TryTakeExpectedPending(pendingMap, corr, packet.SenderDeviceId, out pending))
            {
                reader.Dispose();
                return false;
            }
            body = reader;
            return true;
        }

        /// <summary>
        /// Writes the same version 1 and correlation id header that requests use, so replies open
        /// with TryOpenManagementReport, then lets writeBody append the kind-specific fields.
        /// </summary>
        private static byte[] BuildReport(long correlationId, Action<BinaryWriter> writeBody)
        {
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms, Encoding.UTF8))
            {
                bw.Write(1);
                bw.Write(correlationId);
                writeBody(bw);
                return ms.ToArray();
            }
        }

        private void HandleDiagnosticRequest(OpenedFleetPacket packet, IPEndPoint source)
        {
            try
            {
                if (!TryOpenManagementRequest(packet, out FleetPeer peer, out long corr, out BinaryReader r)) return;
                // A diagnostic request has no body; any bytes after the header make it invalid and
                // no report is sent.
                using (r) { if (r.BaseStream.Position != r.BaseStream.Length) return; }

                var engines = CollectEngineStates();
                int active = engines.Count(kv => kv.Value);
                long quarantined = 0, ledger = 0, restorations = 0;
                // Each count is read in its own try, so a source that throws leaves that value at
                // 0 without stopping the report.
                try { quarantined = QuarivioEngine.Quarantine?.Entries?.Count ?? 0; } catch { }
                try { ledger = QuarivioEngine.Ledger?.EntryCount ?? 0; } catch { }
                try { restorations = QuarivioEngine.TamperVault?.Restorations ?? 0; } catch { }
                // Counters appear only when their source exists, so the receiver must accept any
                // subset of them; HandleDiagnosticReport allows up to 256 entries.
                var counters = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                try { if (QuarivioEngine.FleetDiscovery != null) counters["FleetPeers"] = QuarivioEngine.FleetDiscovery.FleetSize; } catch { }
                try { if (QuarivioEngine.FleetIocs != null) counters["FleetIocs"] = QuarivioEngine.FleetIocs.Count; } catch { }

                // Body layout read back by HandleDiagnosticReport in the same order: device name,
                // version, capture time as ToBinary, active engine count, then quarantined, ledger
                // and restoration counts as int64, then the engine map and the counter map, each
                // as an int32 count followed by name and value pairs.
                byte[] report = BuildReport(corr, w =>
                {
                    w.Write(_identity.DeviceName ?? Environment.MachineName);
                    w.Write(UpdateService.CurrentVersion ?? string.Empty);
                    w.Write(DateTime.UtcNow.ToBinary());
                    w.Write(active);
                    w.Write(quarantined);
                    w.Write(ledger);
                    w.Write(restorations);
                    w.Write(engines.Count);
                    foreach (var kv in engines) { w.Write(kv.Key); w.Write(kv.Value); }
                    w.Write(counters.Count);
                    foreach (var kv in counters) { w.Write(kv.Key); w.Write(kv.Value); }
                });
                // The send is started without awaiting, so the handler returns at once.
                _ = SendAuthenticatedAsync(peer, FleetMessageKind.DiagnosticReport, report);
            }
            catch { }
        }

        /// <summary>
        /// Reads the diagnostic body written by HandleDiagnosticRequest. The map sizes are capped
        /// at 256 before their loops, while the trailing-byte and text-length checks run only after
        /// everything is read; any failure, including a read past the end, leaves the pending
        /// request to end at its timeout.
        /// </summary>
        private void HandleDiagnosticReport(OpenedFleetPacket packet)
        {
            try
            {
                if (!TryOpenManagementReport(packet, _pendingDiagnostics, out var pending, out BinaryReader r)) return;
                using (r)
                {
                    var report = new DiagnosticReport
                    {
                        DeviceId = packet.SenderDeviceId,
                        DeviceName = r.ReadString(),
                        Version = r.ReadString(),
                        CapturedAt = DateTime.FromBinary(r.ReadInt64()),
                        ActiveProtections = r.ReadInt32(),
                        QuarantinedItems = r.ReadInt64(),
                        LedgerEntries = r.ReadInt64(),
                        TamperRestorations = r.ReadInt64(),
                    };
                    int engines = r.ReadInt32();
                    if (engines < 0 || engines > 256) return;
                    // A repeated engine or counter name overwrites the earlier value instead of
                    // failing, since the dictionary indexer is used.
                    for (int i = 0; i < engines; i++) report.EngineRunning[r.ReadString()] = r.ReadBoolean();
                    int counters = r.ReadInt32();
                    if (counters < 0 || counters > 256) return;
                    for (int i = 0; i < counters; i++) report.Counters[r.ReadString()] = r.ReadInt64();
                    if (r.BaseStream.Position != r.BaseStream.Length ||
                        !IsBoundedFleetText(report.DeviceName, 256, true) ||
                        !IsBoundedFleetText(report.Version, 64, true)) return;
                    pending.Completion.TrySetResult(report);
                }
            }
            catch { }
        }

        /// <summary>
        /// Snapshots 13 named engines as running or not. The local Add turns a missing engine into
        /// false through the null-conditional comparison and a throwing property into false through
        /// its catch, so the map always holds all 13 names.
        /// </summary>
        private static Dictionary<string, bool> CollectEngineStates()
        {
            var d = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            void Add(string name, Func<bool> running)
            {
                try { d[name] = running(); } catch { d[name] = false; }
            }
            Add("RealTime", () => QuarivioEngine.RealTime?.IsRunning == true);
            Add("Firewall", () => QuarivioEngine.Firewall?.IsEnabled == true);
            Add("LAN", () => QuarivioEngine.Lan?.IsRunning == true);
            Add("Honeypot", () => QuarivioEngine.Honeypot?.IsRunning == true);
            Add("Behavior", () => QuarivioEngine.Behavior?.IsRunning == true);
            Add("Execution", () => QuarivioEngine.Execution?.IsRunning == true);
            Add("USB", () => QuarivioEngine.UsbScanner?.IsRunning == true);
            Add("Fileless", () => QuarivioEngine.FilelessDetector?.IsRunning == true);
            Add("BootGuard", () => QuarivioEngine.BootGuard?.IsRunning == true);
            Add("PatchGuard", () => QuarivioEngine.PatchGuard?.IsRunning == true);
            Add("SelfHealing", () => QuarivioEngine.SelfHealing?.IsRunning == true);
            Add("Shield", () => QuarivioEngine.Shield?.IsRunning == true);
            Add("Fleet", () => QuarivioEngine.FleetDiscovery?.IsRunning == true);
            return d;
        }

        private void HandleLogTailRequest(OpenedFleetPacket packet, IPEndPoint source)
        {
            try
            {
                // The body is a single int32 line count with nothing after it; zero or negative
                // counts get no reply.
                if (!TryOpenManagementRequest(packet, out FleetPeer peer, out long corr, out BinaryReader r)) return;
                int lastN;
                using (r)
                {
                    lastN = r.ReadInt32();
                    if (r.BaseStream.Position != r.BaseStream.Length || lastN <= 0) return;
                }
                // The count is clamped to MaxLogTailEntries again here because the value comes
                // from the peer. A null from the logger becomes an empty list, so a report is
                // still sent.
                var entries = EventLogger.Instance.GetRecentEntries(Math.Min(lastN, MaxLogTailEntries)) ?? new List<Quarivio.Core.Logging.LogEntry>();
                // The oldest lines are dropped until the report fits one authenticated envelope.
                byte[] report;
                int skip = 0;
                do
                {
                    var slice = entries.Skip(skip).ToList();
                    report = BuildReport(corr, w =>
                    {
                        w.Write(slice.Count);
                        foreach (var e in slice)
                        {
                            w.Write(e.Timestamp.ToBinary());
                            w.Write(Bounded(e.Source, 64));
                            w.Write(e.Level.ToString());
                            w.Write(Bounded(e.Message, MaxLogMessageChars));
                        }
                    });
                    // Each pass drops a quarter of the remaining entries from the front, at least
                    // one. Example with 500 entries: slices of 500, 375, 282, 212 and so on, until
                    // the built report fits in MaxAuthenticatedInnerBytes or no entries remain.
                    skip += Math.Max(1, (entries.Count - skip) / 4);
                }
                while (report.Length > MaxAuthenticatedInnerBytes && skip < entries.Count);
                // If even the last slice is too large, the report is replaced by one with a count
                // of zero, so the requester still receives a well-formed empty answer.
                if (report.Length > MaxAuthenticatedInnerBytes) report = BuildReport(corr, w => w.Write(0));
                _ = SendAuthenticatedAsync(peer, FleetMessageKind.LogTailReport, report);
            }
            catch { }
        }

        /// <summary>
        /// Replaces every control character with a space and then cuts to maxChars; null or empty
        /// gives an empty string. Example: "disk", a newline and "full" with maxChars 6 becomes
        /// "disk f".
        /// </summary>
        private static string Bounded(string value, int maxChars)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var clean = new string(value.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
            return clean.Length <= maxChars ? clean : clean.Substring(0, maxChars);
        }

        /// <summary>
        /// Accepts at most MaxLogTailEntries entries, each read as timestamp, source, severity text
        /// and message in the order HandleLogTailRequest writes them, and completes the request
        /// only when no bytes remain.
        /// </summary>
        private void HandleLogTailReport(OpenedFleetPacket packet)
        {
            try
            {
                if (!TryOpenManagementReport(packet, _pendingLogs, out var pending, out BinaryReader r)) return;
                using (r)
                {
                    int count = r.ReadInt32();
                    if (count < 0 || count > MaxLogTailEntries) return;
                    var report = new LogTailReport { DeviceId = packet.SenderDeviceId };
                    for (int i = 0; i < count; i++)
                    {
                        report.Entries.Add(new LogTailEntry
                        {
                            At = DateTime.FromBinary(r.ReadInt64()),
                            Source = r.ReadString(),
                            Severity = r.ReadString(),
                            Message = r.ReadString(),
                        });
                    }
                    if (r.BaseStream.Position != r.BaseStream.Length) return;
                    pending.Completion.TrySetResult(report);
                }
            }
            catch { }
        }

        private void HandleCommandRequest(OpenedFleetPacket packet, IPEndPoint source)
        {
            try
            {
                // The body is exactly one command byte. It is cast to SupportCommandKind with no
                // range check; values outside the known cases reach ExecuteCommand's default
                // branch and are acknowledged as not available.
                if (!TryOpenManagementRequest(packet, out FleetPeer peer, out long corr, out BinaryReader r)) return;
                SupportCommandKind kind;
                using (r)
                {
                    kind = (SupportCommandKind)r.ReadByte();
                    if (r.BaseStream.Position != r.BaseStream.Length) return;
                }
                bool executed = ExecuteCommand(kind, peer, out string detail);
                try { EventLogger.Instance.Info("FleetCommand", kind + " from " + packet.SenderDeviceId + ": " + detail); } catch { }
                // Ack layout read by HandleCommandAck: the command byte, an accepted flag that is
                // always true once a request gets this far, the executed flag and the detail cut
                // to 256 characters by Bounded.
                byte[] ack = BuildReport(corr, w =>
                {
                    w.Write((byte)kind);
                    w.Write(true);
                    w.Write(executed);
                    w.Write(Bounded(detail, 256));
                });
                _ = SendAuthenticatedAsync(peer, FleetMessageKind.CommandAck, ack);
            }
            catch { }
        }

        /// <summary>Runs one support command locally; false with a reason when it cannot run here.</summary>
        private bool ExecuteCommand(SupportCommandKind kind, FleetPeer admin, out string detail)
        {
            // Each case sets detail before returning; the return value becomes the ack's executed
            // flag, while the accepted flag is sent as true either way.
            switch (kind)
            {
                case SupportCommandKind.AcknowledgeOnly:
                    detail = "acknowledged";
                    return true;
                case SupportCommandKind.SendNotification:
                {
                    // The event is copied to a local so a handler removed meanwhile cannot turn
                    // the call into a null invocation; an exception from a subscriber is swallowed
                    // and the notification is still reported as shown.
                    var notify = InboundNotificationReceived;
                    if (notify == null) { detail = "nothing on this device can show a notification"; return false; }
                    try
                    {
                        notify(this,
                            "Your fleet administrator (" + (admin?.DeviceName ?? admin?.DeviceId ?? "unknown device") + ") sent you a notification.");
                    }
                    catch { }
                    detail = "notification shown";
                    return true;
                }
                case SupportCommandKind.RunQuickScan:
                {
                    var scanner = QuarivioEngine.Scanner;
                    if (scanner == null) { detail = "scanner unavailable"; return false; }
                    // The scan runs on the thread pool and the command returns immediately, so
                    // "quick scan started" means only that it was queued; its summary is recorded,
                    // and any found threats go to ThreatActions, when the scan completes.
                    _ = Task.Run(async () =>
                    {
                        var result = await scanner.QuickScanAsync(new Progress<Quarivio.Models.ScanProgress>(), CancellationToken.None).ConfigureAwait(false);
                        scanner.RecordScanSummary("Remote quick scan", result);
                        var actions = QuarivioEngine.ThreatActions;
                        if (actions != null)
                            await actions.HandleScanThreatsAsync(result, "FleetCommand", "Remote scan", CancellationToken.None).ConfigureAwait(false);
                    });
                    detail = "quick scan started";
                    return true;
                }
                case SupportCommandKind.RefreshSignatures:
                {
                    int sigCount = 0;
                    try { sigCount = QuarivioEngine.Signatures?.SignatureCount ?? 0; } catch { }
                    detail = sigCount > 0
                        ? $"{sigCount:n0} signatures loaded. New signatures arrive with app updates."
                        : "Signature database is still loading.";
                    // The update check is started and not awaited; this command always reports
                    // success and only describes the loaded signature count.
                    try { QuarivioEngine.Updates?.CheckNowAsync(); } catch { }
                    return true;
                }
                case SupportCommandKind.RestartRealTime:
                {
                    bool enabled = false;
                    try { enabled = QuarivioSettings.Current.RealTimeEnabled; } catch { }
                    // A restart is refused while the user setting has real-time protection off, so
                    // a remote command cannot turn it on. The engine is stopped and then started,
                    // and only the start result decides success and detail.
                    if (!enabled) { detail = "real-time protection is turned off on this device"; return false; }
                    EngineControl.ApplyOne("RealTime", false);
                    EngineApplyResult started = EngineControl.ApplyOne("RealTime", true);
                    detail = started.Succeeded ? "real-time protection restarted" : started.Message;
                    return started.Succeeded;
                }
                default:
                    detail = "command not available on this device";
                    return false;
            }
        }

        /// <summary>
        /// At is the local time the ack was read, not a time sent by the peer.
        /// </summary>
        private void HandleCommandAck(OpenedFleetPacket packet)
        {
            try
            {
                if (!TryOpenManagementReport(packet, _pendingCommands, out var pending, out BinaryReader r)) return;
                using (r)
                {
                    var result = new CommandResult
                    {
                        DeviceId = packet.SenderDeviceId,
                        Command = (SupportCommandKind)r.ReadByte(),
                        Accepted = r.ReadBoolean(),
                        Executed = r.ReadBoolean(),
                        Detail = r.ReadString(),
                        At = DateTime.UtcNow,
                    };
                    if (r.BaseStream.Position != r.BaseStream.Length) return;
                    pending.Completion.TrySetResult(result);
                }
            }
            catch { }
        }

        /// <summary>
        /// Update bundles are not taken from peers: updates install only through the signed
        /// update service, so a pushed bundle is authenticated, logged and dropped.
        /// </summary>
        private void HandleUpdateBundlePush(OpenedFleetPacket packet, IPEndPoint source)
        {
            // The envelope is still opened so that only an authenticated push from an enrolled
            // sender is logged; its contents are zeroed unread.
            try
            {
                if (!IsAuthorizedSender(packet.SenderDeviceId, RemotePermissions.Control)) return;
                if (!TryUnwrapAuth(packet, out byte[] inner, out HardwareIdentity id)) return;
                ClearSecret(inner);
                try { EventLogger.Instance.Warning("FleetSupport", "update bundle from " + packet.SenderDeviceId + " ignored; updates come from the signed update service"); } catch { }
            }
            catch { }
        }

        // ---- Live login-event feed (disabled) --------------------------

        /// <summary>The unsolicited login-event feed is deliberately disabled.</summary>
        internal static bool UnsolicitedLoginFeedEnabled => false;

        /// <summary>Disabled: returns a completed task without sending anything.</summary>
        public Task BroadcastLoginEventAsync(LoginEvent loginEvent) => Task.FromResult(0);

        /// <summary>Receiver handler for login-event reports; every packet is ignored while the feed is disabled.</summary>
        private void HandleLoginEventReport(OpenedFleetPacket packet) { }

        // ---- Admin-only gating: the receiving device must have explicitly
        //      added the sender to its "Management fingerprints" list in
        //      Settings. Otherwise we silently drop the packet — preventing
        //      any device on the fleet from reading / resetting another. ----

        private bool IsAuthorizedSender(string senderDeviceId,
            RemotePermissions requiredSessionPermissions)
        {
            // The decision uses only the fingerprint in the sender's discovery record;
            // requiredSessionPermissions does not enter it. An unknown sender yields a null
            // fingerprint, which IsFullPublicKeyFingerprint rejects.
            var peer = _discovery.GetPeerById(senderDeviceId);
            return IsAuthorizedManagementSender(QuarivioSettings.Current,
                peer == null ? null : peer.Fingerprint);
        }
        internal static bool IsAuthorizedManagementSender(QuarivioSettings settings,
            string senderFingerprint)
        {
            // Management requests are not allowed to inherit the ephemeral
            // remote-control session flags. Every attacker-controlled inner
            // field is absent from this decision.
            return IsAuthorizedManagementFingerprint(settings, senderFingerprint);
        }
        internal static bool IsAuthorizedManagementSender(QuarivioSettings settings,
            string senderFingerprint, bool sessionActive, string activeAdminDeviceId,
            string senderDeviceId, RemotePermissions activePermissions,
            RemotePermissions requiredSessionPermissions)
        {
            // Preserved overload for source compatibility; its session
            // parameters are intentionally ignored by the new security model.
            return IsAuthorizedManagementFingerprint(settings, senderFingerprint);
        }
        internal static bool IsAuthorizedManagementFingerprint(
            QuarivioSettings settings, string senderFingerprint)
        {
            // Both the AcceptFleetManagement switch and an enrolled fingerprint are needed;
            // turning the switch off refuses every management sender without touching the enrolled
            // list.
            return settings != null &&
                settings.AcceptFleetManagement &&
                IsManagementFingerprintEnrolled(settings, senderFingerprint);
        }
        internal static bool IsManagementFingerprintEnrolled(
            QuarivioSettings settings, string senderFingerprint)
        {
            // The sender's fingerprint must be in the full 79-character form before the list is
            // searched, and each enrolled entry must be too, so malformed entries in settings
            // never match. Matching ignores case, so upper- and lower-case hex digits compare
            // equal.
            if (settings == null || !IsFullPublicKeyFingerprint(senderFingerprint)) return false;
            var list = settings.SupportAdminFingerprints;
            return list != null && list.Any(fp =>
                IsFullPublicKeyFingerprint(fp) &&
                string.Equals(fp.Trim(), senderFingerprint.Trim(),
                    StringComparison.OrdinalIgnoreCase));
        }

        // Preserve the original public Support API while routing old names
        // through the stricter unified administrator trust decision.
        internal static bool IsAuthorizedSupportFingerprint(QuarivioSettings settings,
            string senderFingerprint)
        {
            return IsAuthorizedManagementFingerprint(settings, senderFingerprint);
        }

        /// <summary>
        /// Public-key fingerprints accepted for fleet management: 64
        /// hexadecimal digits in groups of four separated by colons, exactly
        /// 79 characters, with no surrounding whitespace.
        /// </summary>
        public static bool IsFullPublicKeyFingerprint(string fingerprint)
        {
            // Layout: 16 groups of four hex digits joined by 15 colons, 64 + 15 = 79 characters.
            // Leading or trailing whitespace fails the Trim comparison.
            if (fingerprint == null || fingerprint.Length != 79 ||
                !string.Equals(fingerprint, fingerprint.Trim(), StringComparison.Ordinal))
                return false;
            for (int i = 0; i < fingerprint.Length; i++)
            {
                // Every fifth position (indexes 4, 9 and so on up to 74) must be a colon; index
                // 78, the last, must be a hex digit because 79 is not a multiple of 5.
                bool wantsColon = ((i + 1) % 5) == 0;
                char c = fingerprint[i];
                if (wantsColon)
                {
                    if (c != ':') return false;
                }
                else
                {
                    bool hex = (c >= '0' && c <= '9') ||
                               (c >= 'a' && c <= 'f') ||
                               (c >= 'A' && c <= 'F');
                    if (!hex) return false;
                }
            }
            return true;
        }
    }
}
