/*
 * Controls the trust and consent settings of this endpoint and wraps and unwraps the authenticated
 * envelopes that remote-session packets travel in. Changing a trust or consent setting takes a
 * fresh administrator lease from FleetManagementAuthorization; turning telemetry off is the one
 * exception. The change is committed through QuarivioSettings.TryUpdateAndCommit, and success is
 * judged by reading the value back from QuarivioSettings.Current before the change is logged.
 * Inbound session packets pass through TryPrepareAuthenticatedSessionPacket. Handshake kinds are
 * opened by TryUnwrapAuth with an ECDH-derived pairwise key, and their nonces go into a static
 * replay table. Active-session kinds must come from the session's sender, fit its permissions and
 * pass a session-token MAC and sequence check. WrapWithAuth and EncodeActiveSessionPayload build
 * the matching outbound formats.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Quarivio.Core.Logging;

namespace Quarivio.Core.Fleet
{
    public partial class FleetSupport : IDisposable
    {
        /// <summary>
        /// Adds the public-key fingerprint of a currently pinned fleet peer to the
        /// trusted administrator list. Requires a fresh administrator lease.
        /// </summary>
        public static bool EnrollManagementFingerprint(string fingerprint, out string error)
        {
            error = null;
            FleetManagementLeaseActor actor;
            // Authorization is checked before the fingerprint is validated, so a caller without a
            // fresh lease gets the lease check's error text and nothing about the fingerprint.
            if (!TryGetFreshAdministratorLease(out actor, out error)) return false;
            // IsFullPublicKeyFingerprint is the one format rule used here, in the stored-list
            // filter below and in GetManagementFingerprints, so the incoming value and the saved
            // list are judged alike.
            if (!IsFullPublicKeyFingerprint(fingerprint))
            {
                error = "A full SHA-256 public-key fingerprint is required.";
                return false;
            }

            // The value is stored in lower case, but every comparison stays case-insensitive, so a
            // stored entry in mixed case still counts as a match.
            string normalized = fingerprint.ToLowerInvariant();
            FleetDiscovery discovery = QuarivioEngine.FleetDiscovery;
            // Enrollment is limited to a peer that discovery lists now and whose identity
            // validates. When discovery is null the chain yields null and the request is refused
            // below.
            FleetPeer pinnedPeer = discovery?.GetPeers()
                .FirstOrDefault(peer => peer != null &&
                                        FleetDiscovery.ValidatePeerIdentity(peer) &&
                                        string.Equals(peer.Fingerprint, normalized, StringComparison.OrdinalIgnoreCase));
            if (pinnedPeer == null)
            {
                error = "The fingerprint does not belong to a currently pinned fleet peer.";
                return false;
            }

            // The duplicate and size checks run on the filtered, de-duplicated view. Malformed or
            // case-duplicated raw entries therefore do not count toward the limit.
            IReadOnlyList<string> current = GetManagementFingerprints();
            if (current.Any(value => string.Equals(value, normalized, StringComparison.OrdinalIgnoreCase)))
            {
                error = "The trusted administrator fingerprint is already enrolled.";
                return false;
            }
            // Example: with 64 distinct valid entries already enrolled, a 65th is refused here
            // before anything is written.
            if (current.Count >= 64)
            {
                error = "The trusted administrator list has reached its 64-entry limit.";
                return false;
            }

            // The lambda works on the settings being committed. It creates the list if it is
            // absent, purges malformed entries and adds the value only if it is still missing, so
            // running it twice cannot create a duplicate.
            if (!QuarivioSettings.TryUpdateAndCommit(settings =>
            {
                if (settings.SupportAdminFingerprints == null)
                    settings.SupportAdminFingerprints = new List<string>();
                // Purging during the write keeps the saved list in line with what
                // GetManagementFingerprints reports.
                settings.SupportAdminFingerprints.RemoveAll(value => !IsFullPublicKeyFingerprint(value));
                if (!settings.SupportAdminFingerprints.Any(value =>
                        string.Equals(value, normalized, StringComparison.OrdinalIgnoreCase)))
                {
                    settings.SupportAdminFingerprints.Add(normalized);
                }
            }, out error)) return false;

            // A successful commit is not taken as proof. Only a read of Current that finds the
            // fingerprint makes the method return true; otherwise it sets its own read-back
            // message.
            bool enrolled = QuarivioSettings.Current.SupportAdminFingerprints?.Any(value =>
                string.Equals(value, normalized, StringComparison.OrdinalIgnoreCase)) == true;
            if (!enrolled) error = "The protected trust record did not read back correctly.";
            if (enrolled)
            {
                // A logging failure is swallowed, so an enrollment that was saved is still
                // reported as success.
                try
                {
                    EventLogger.Instance.Info("FleetTrust",
                        "Trusted management peer enrolled by " + actor.Username +
                        " (" + actor.Role + "); total=" +
                        GetManagementFingerprints().Count);
                }
                catch { }
            }
            return enrolled;
        }

        /// <summary>
        /// Needs a fresh lease and a well-formed fingerprint like enrollment does, but not a pinned
        /// peer, so a fingerprint whose peer is no longer discovered can still be revoked.
        /// </summary>
        public static bool RevokeManagementFingerprint(string fingerprint, out string error)
        {
            error = null;
            FleetManagementLeaseActor actor;
            if (!TryGetFreshAdministratorLease(out actor, out error)) return false;
            if (!IsFullPublicKeyFingerprint(fingerprint))
            {
                error = "A full SHA-256 public-key fingerprint is required.";
                return false;
            }

            string normalized = fingerprint.ToLowerInvariant();
            // The raw stored list is searched case-insensitively. A null list means not enrolled,
            // because null == true is false.
            bool enrolled = QuarivioSettings.Current.SupportAdminFingerprints?.Any(value =>
                string.Equals(value, normalized, StringComparison.OrdinalIgnoreCase)) == true;
            if (!enrolled)
            {
                error = "The trusted administrator fingerprint was not enrolled.";
                return false;
            }

            // One commit removes the target and any malformed entries together. A null list leaves
            // nothing to remove, and the lambda returns without a change.
            if (!QuarivioSettings.TryUpdateAndCommit(settings =>
            {
                if (settings.SupportAdminFingerprints == null) return;
                settings.SupportAdminFingerprints.RemoveAll(value =>
                    string.Equals(value, normalized, StringComparison.OrdinalIgnoreCase) ||
                    !IsFullPublicKeyFingerprint(value));
            }, out error)) return false;

            // Removal counts as done when no stored entry matches after the commit. A null list
            // also counts, because null != true is true.
            bool removed = QuarivioSettings.Current.SupportAdminFingerprints?.Any(value =>
                string.Equals(value, normalized, StringComparison.OrdinalIgnoreCase)) != true;
            if (!removed) error = "The protected trust revocation did not read back correctly.";
            if (removed)
            {
                try
                {
                    EventLogger.Instance.Info("FleetTrust",
                        "Trusted management peer revoked by " + actor.Username +
                        " (" + actor.Role + "); total=" +
                        GetManagementFingerprints().Count);
                }
                catch { }
            }
            return removed;
        }

        public static IReadOnlyList<string> GetManagementFingerprints()
        {
            // Returns a fresh array rather than the settings list: only well-formed entries, with
            // case-insensitive duplicates collapsed and the rest sorted case-insensitively.
            // Example: a list holding one fingerprint in upper case, the same one in lower case
            // and one malformed entry yields a single entry. An absent list yields an empty array.
            List<string> settingsValues = QuarivioSettings.Current.SupportAdminFingerprints;
            if (settingsValues == null)
                return Array.Empty<string>();
            return settingsValues.Where(IsFullPublicKeyFingerprint)
                                 .Distinct(StringComparer.OrdinalIgnoreCase)
                                 .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                                 .ToArray();
        }

        /// <summary>
        /// Reports whether this endpoint has opted into persistent fleet-wide
        /// remote-management trust.
        /// </summary>
        public static bool IsFleetManagementEnabled
            => QuarivioSettings.Current.AcceptFleetManagement;

        /// <summary>
        /// Sets the per-endpoint fleet-management consent flag. Requires a fresh
        /// administrator lease and verifies that the saved value reads back.
        /// </summary>
        public static bool SetFleetManagementEnabled(bool enabled, out string error)
        {
            error = null;
            FleetManagementLeaseActor actor;
            if (!TryGetFreshAdministratorLease(out actor, out error)) return false;

            // Writing the value the setting already holds still goes through the commit and the
            // read-back.
            if (!QuarivioSettings.TryUpdateAndCommit(settings =>
            {
                settings.AcceptFleetManagement = enabled;
            }, out error))
            {
                return false;
            }

            // The read-back compares Current with the requested value, so a commit that reported
            // success but left the flag unchanged returns false.
            if (QuarivioSettings.Current.AcceptFleetManagement != enabled)
            {
                error = "The protected management-consent setting did not read back correctly.";
                return false;
            }

            // The log is best-effort; its failure does not undo or hide the saved change.
            try
            {
                EventLogger.Instance.Info("FleetTrust",
                    (enabled ? "Persistent fleet management enabled locally by "
                             : "Persistent fleet management disabled locally by ") +
                    actor.Username + " (" + actor.Role + ")");
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Reports whether this endpoint accepts policy from its cloud control plane.
        /// </summary>
        public static bool IsCloudManagedPolicyEnabled
            => QuarivioSettings.Current.AcceptCloudManagedPolicy;

        /// <summary>
        /// Sets the per-endpoint cloud policy consent flag and refreshes the
        /// fleet state service afterwards.
        /// </summary>
        public static bool SetCloudManagedPolicyEnabled(bool enabled, out string error)
        {
            error = null;
            FleetManagementLeaseActor actor;
            if (!TryGetFreshAdministratorLease(out actor, out error)) return false;

            // Same commit and read-back sequence as the fleet-management flag, followed by a
            // refresh of the state service.
            if (!QuarivioSettings.TryUpdateAndCommit(settings =>
            {
                settings.AcceptCloudManagedPolicy = enabled;
            }, out error))
            {
                return false;
            }

            if (QuarivioSettings.Current.AcceptCloudManagedPolicy != enabled)
            {
                error = "The protected cloud-policy consent setting did not read back correctly.";
                return false;
            }

            // The refresh runs after the consent has been committed. A failing refresh returns
            // false with an explanatory error while the new value stays saved.
            try
            {
                // When no FleetStateService instance exists, the null-conditional skips the
                // refresh and the method continues as if it had succeeded.
                FleetStateService.Instance?.RefreshConsentState();
            }
            catch (Exception ex)
            {
                error = "Consent was saved, but the policy service did not refresh: " + ex.Message;
                return false;
            }

            try
            {
                EventLogger.Instance.Info("FleetConsent",
                    (enabled ? "Cloud-managed policy enabled by "
                             : "Cloud-managed policy disabled by ") +
                    actor.Username + " (" + actor.Role + ")");
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Reports consent for outbound fleet-health telemetry.
        /// </summary>
        public static bool IsFleetTelemetryEnabled
            => QuarivioSettings.Current.FleetTelemetryEnabled;

        /// <summary>
        /// Changes whether this endpoint emits continuous fleet-health telemetry.
        /// Opting out is accepted without a fresh administrator prompt so that a
        /// local fail-safe opt-out remains effective when elevation is refused;
        /// re-enabling requires the normal fresh-lease confirmation path.
        /// </summary>
        public static bool SetFleetTelemetryEnabled(bool enabled, out string error)
        {
            error = null;
            FleetManagementLeaseActor actor = null;
            // Only turning telemetry on requires a fresh lease. A refused lease stops here with
            // its error, before anything is written.
            if (enabled && !TryGetFreshAdministratorLease(out actor, out error)) return false;

            string ignoredError;
            // For an opt-out the actor serves only the log entry. A fresh lease is tried first,
            // then the bound actor, and both error texts are discarded. The actor may end up null,
            // and the opt-out proceeds regardless.
            if (!enabled && !FleetManagementAuthorization.Current.TryGetFreshLease(out actor, out ignoredError))
                FleetManagementAuthorization.Current.TryGetBoundActor(out actor, out ignoredError);

            // Both directions are committed and read back the same way; only the lease requirement
            // differs by direction.
            if (!QuarivioSettings.TryUpdateAndCommit(settings =>
            {
                settings.FleetTelemetryEnabled = enabled;
            }, out error))
            {
                return false;
            }

            if (QuarivioSettings.Current.FleetTelemetryEnabled != enabled)
            {
                error = "The protected fleet-telemetry consent setting did not read back correctly.";
                return false;
            }

            // As with cloud policy, the consent is already saved when the refresh runs, so a
            // refresh failure returns false without undoing the change.
            try
            {
                FleetStateService.Instance?.RefreshConsentState();
            }
            catch (Exception ex)
            {
                error = "Consent was saved, but the telemetry service did not refresh: " + ex.Message;
                return false;
            }

            try
            {
                // Example: an opt-out with no lease and no bound actor is logged as "Fleet health
                // telemetry disabled by local fail-safe opt-out".
                string actorText = actor == null
                    ? "local fail-safe opt-out"
                    : actor.Username + " (" + actor.Role + ")";
                EventLogger.Instance.Info("FleetConsent",
                    (enabled ? "Fleet health telemetry enabled by "
                             : "Fleet health telemetry disabled by ") + actorText);
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Gate for a new support request: the settings must exist, local remote-support consent
        /// must be on and the sender fingerprint must be well-formed. The fingerprint is not
        /// compared with the enrolled administrator list here.
        /// </summary>
        internal static bool CanAcceptSupportRequest(QuarivioSettings settings, string senderFingerprint)
            => settings != null &&
               settings.AcceptRemoteSupport &&
               IsFullPublicKeyFingerprint(senderFingerprint);

        /// <summary>
        /// Decide whether a support packet may reach this endpoint's remote-control
        /// engine: remote support must be accepted locally and an active session
        /// must exist that was opened by the same sender device.
        /// </summary>
        internal static bool IsAuthorizedSupportSender(QuarivioSettings settings,
                                                        string senderFingerprint,
                                                        bool sessionActive,
                                                        string activeAdminDeviceId,
                                                        string senderDeviceId)
        {
            // A missing settings object is treated as no consent.
            if (settings == null) return false;
            if (!settings.AcceptRemoteSupport) return false;

            // When a session is open, only the device that opened it may
            // continue to send session-bound packets.
            if (sessionActive &&
                !string.IsNullOrWhiteSpace(activeAdminDeviceId) &&
                !string.IsNullOrWhiteSpace(senderDeviceId) &&
                string.Equals(activeAdminDeviceId, senderDeviceId, StringComparison.Ordinal))
                return true;

            // Anything other than an active session whose stored and sender device ids are both
            // non-blank and equal ordinally is refused.
            return false;
        }

        /// <summary>
        /// Returns exactly what DerivePairwiseSupportKey returns, including null for a peer whose
        /// identity does not validate.
        /// </summary>
        private byte[] LookupPeerKey(FleetPeer peer) => DerivePairwiseSupportKey(peer);
        private static byte[] BuildPeerSalt(string peerDeviceId)
        {
            // The salt is SHA-256 over a fixed label joined to the device id, so it is 32 bytes
            // and depends only on the id; a null id hashes like the empty id.
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes("quarivio.support.salt|" + (peerDeviceId ?? string.Empty)));
        }

        /// <summary>
        /// Derive a 32-byte PBKDF2-HMAC-SHA256 authentication key from a password.
        /// </summary>
        public static byte[] DerivePasswordKey(string password, string deviceId)
        {
            // Only null or empty passwords are rejected; a whitespace-only password is derived
            // like any other.
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("Empty password");
            // The salt depends on the device id, so the same password gives a different key on
            // each device.
            byte[] salt = BuildPeerSalt(deviceId);
            // PBKDF2 with HMAC-SHA256 and 310000 iterations; the first 32 output bytes form the
            // key.
            using (var pbk = new Rfc2898DeriveBytes(password, salt, 310000, HashAlgorithmName.SHA256))
                return pbk.GetBytes(32);
        }

        /// <summary>
        /// Classify fleet packets as session handshake, active-session traffic,
        /// or packets unrelated to remote sessions.
        /// </summary>
        internal static SessionPacketClass ClassifySessionPacket(FleetMessageKind kind)
        {
            // Handshake kinds are opened with the pairwise envelope, ActiveSession kinds with the
            // session-token envelope, and None kinds pass TryPrepareAuthenticatedSessionPacket
            // untouched. Every ActiveSession kind here also has an entry in
            // TryGetRequiredSessionPermissions. A kind added here but not there fails the
            // permission check.
            switch (kind)
            {
                // These three carry the request, acknowledgement or denial before a session
                // exists, so no session token is available to MAC them.
                case FleetMessageKind.SupportSessionRequest:
                case FleetMessageKind.SupportSessionAck:
                case FleetMessageKind.RemoteSessionDeny:
                    return SessionPacketClass.Handshake;

                case FleetMessageKind.SupportSessionEnd:
                case FleetMessageKind.ScreenshotRequest:
                case FleetMessageKind.ScreenshotResponse:
                case FleetMessageKind.RemoteInputEvent:
                case FleetMessageKind.RemoteClipboardSync:
                case FleetMessageKind.RemoteFileChunk:
                case FleetMessageKind.RemoteFileAck:
                case FleetMessageKind.RemoteChatMessage:
                case FleetMessageKind.RemoteMonitorListRequest:
                case FleetMessageKind.RemoteMonitorListResponse:
                case FleetMessageKind.RemoteSystemStats:
                case FleetMessageKind.RemoteSessionState:
                case FleetMessageKind.RemoteAnnotation:
                case FleetMessageKind.RemoteShellExec:
                case FleetMessageKind.RemoteShellOutput:
                case FleetMessageKind.RemoteProcessList:
                case FleetMessageKind.RemoteProcessKill:
                case FleetMessageKind.RemoteSessionConfig:
                case FleetMessageKind.RemoteClickPulse:
                case FleetMessageKind.RemoteTileFrame:
                case FleetMessageKind.RemoteKeyframeRequest:
                case FleetMessageKind.RemoteCursorUpdate:
                case FleetMessageKind.RemoteLockWorkstation:
                case FleetMessageKind.RemotePingRequest:
                case FleetMessageKind.RemotePingResponse:
                case FleetMessageKind.RemoteSessionResumeRequest:
                case FleetMessageKind.RemoteSessionResumeAck:
                case FleetMessageKind.MediaOffer:
                    return SessionPacketClass.ActiveSession;

                default:
                    return SessionPacketClass.None;
            }
        }

        /// <summary>
        /// Enumerates active-session message families and their exact local
        /// capability requirements. Unknown control/content codes therefore
        /// fail closed when received inside an otherwise valid session.
        /// </summary>
        internal static bool TryGetRequiredSessionPermissions(
            FleetMessageKind kind,
            out RemotePermissions required)
        {
            // The table is closed: each listed kind maps to one capability, and every other kind
            // returns false so callers can refuse it.
            switch (kind)
            {
                case FleetMessageKind.SupportSessionEnd:
                case FleetMessageKind.RemotePingRequest:
                case FleetMessageKind.RemotePingResponse:
                case FleetMessageKind.RemoteSessionResumeRequest:
                case FleetMessageKind.RemoteSessionResumeAck:
                    // Ending, pinging and resuming need no capability, so a session with any grant
                    // can still be ended or kept alive.
                    required = RemotePermissions.None;
                    return true;
                case FleetMessageKind.RemoteInputEvent:
                case FleetMessageKind.RemoteSessionState:
                case FleetMessageKind.RemoteLockWorkstation:
                    // Input, session-state changes and workstation locking all require Control.
                    required = RemotePermissions.Control;
                    return true;
                case FleetMessageKind.ScreenshotRequest:
                case FleetMessageKind.ScreenshotResponse:
                case FleetMessageKind.RemoteTileFrame:
                case FleetMessageKind.RemoteKeyframeRequest:
                case FleetMessageKind.RemoteCursorUpdate:
                case FleetMessageKind.MediaOffer:
                    required = RemotePermissions.View;
                    return true;
                case FleetMessageKind.RemoteClipboardSync:
                    required = RemotePermissions.Clipboard;
                    return true;
                case FleetMessageKind.RemoteFileChunk:
                case FleetMessageKind.RemoteFileAck:
                    required = RemotePermissions.FileTransfer;
                    return true;
                case FleetMessageKind.RemoteChatMessage:
                    required = RemotePermissions.Chat;
                    return true;
                case FleetMessageKind.RemoteMonitorListRequest:
                case FleetMessageKind.RemoteMonitorListResponse:
                    required = RemotePermissions.MonitorPick;
                    return true;
                case FleetMessageKind.RemoteSystemStats:
                case FleetMessageKind.RemoteProcessList:
                    required = RemotePermissions.SystemInfo;
                    return true;
                case FleetMessageKind.RemoteAnnotation:
                case FleetMessageKind.RemoteClickPulse:
                    required = RemotePermissions.Annotate;
                    return true;
                case FleetMessageKind.RemoteShellExec:
                case FleetMessageKind.RemoteShellOutput:
                    required = RemotePermissions.Shell;
                    return true;
                case FleetMessageKind.RemoteProcessKill:
                    required = RemotePermissions.ProcessControl;
                    return true;
                // Session configuration is gated by View, not by Control.
                case FleetMessageKind.RemoteSessionConfig:
                    required = RemotePermissions.View;
                    return true;
                default:
                    // required is set to None only because it is an out parameter; the false
                    // result is what HasSessionPermissionsForMessage acts on.
                    required = RemotePermissions.None;
                    return false;
            }
        }

        internal static bool HasSessionPermissionsForMessage(
            FleetMessageKind kind,
            RemotePermissions granted)
        {
            RemotePermissions required;
            // All bits of required must be present in granted. Example: required Control with
            // granted View|Chat gives (granted & Control) == 0, which is not Control, so the
            // message is refused. A None requirement passes any grant, but only for kinds the
            // table lists.
            return TryGetRequiredSessionPermissions(kind, out required) &&
                   (granted & required) == required;
        }

        internal static bool IsActiveSessionSender(
            bool sessionActive,
            string activeAdminDeviceId,
            string senderDeviceId)
        {
            // Stricter than the check in IsAuthorizedSupportSender: both ids must pass
            // IsValidDeviceId rather than just be non-blank, and the ordinal comparison makes ids
            // that differ only in case unequal.
            return sessionActive &&
                   SupportSessionManager.IsValidDeviceId(activeAdminDeviceId) &&
                   SupportSessionManager.IsValidDeviceId(senderDeviceId) &&
                   string.Equals(activeAdminDeviceId, senderDeviceId,
                                 StringComparison.Ordinal);
        }

        /// <summary>
        /// Session packets must be authenticated and unwrapped before they can
        /// reach command, media, input, or state handlers.
        /// </summary>
        private bool TryPrepareAuthenticatedSessionPacket(OpenedFleetPacket packet)
        {
            // Kinds classed as None return true with Plaintext left as it arrived.
            SessionPacketClass classification = ClassifySessionPacket(packet.Kind);
            if (classification == SessionPacketClass.None) return true;
            // The sender id is validated before any session or pinned-peer lookup uses it.
            if (!SupportSessionManager.IsValidDeviceId(packet.SenderDeviceId))
                return false;

            byte[] inner = null;
            if (classification == SessionPacketClass.ActiveSession)
            {
                // Only the session's authorized sender may continue, and only
                // with messages covered by the session's permissions.
                if (!SupportSessionManager.Instance.IsAuthorizedSender(
                        packet.SenderDeviceId))
                    return false;
                // Permissions are checked before the MAC, so a kind outside the grant is dropped
                // without a key derivation.
                if (!HasSessionPermissionsForMessage(
                        packet.Kind, SupportSessionManager.Instance.Permissions))
                    return false;
                // On success this also commits the packet's sequence number with the session
                // manager.
                if (!TryUnwrapActiveSessionPayload(packet, out inner))
                    return false;
            }
            else
            {
                // Handshake packets have no session yet and use the pairwise envelope. The sender
                // hardware identity it returns is not used on this path.
                HardwareIdentity senderHwid;
                if (!TryUnwrapAuth(packet, out inner, out senderHwid))
                    return false;
            }
            // Plaintext is replaced with the inner bytes only on success. On failure it still
            // holds the envelope and the caller gets false.
            packet.Plaintext = inner;
            return true;
        }

        private byte[] WrapWithAuth(byte[] peerKey, FleetMessageKind kind,
                                    string recipientDeviceId, byte[] inner)
        {
            // Kinds listed by RequiresFreshAdminAuthorization throw here unless a fresh lease
            // exists, so those requests cannot be sealed without one.
            if (RequiresFreshAdminAuthorization(kind) && !HasFreshAdministratorLease())
                throw new CryptographicException("A fresh actor-bound administrator lease is required for this command.");
            // Without an admin-auth component the envelope carries an empty hardware id, which the
            // encoder accepts because that field may be empty.
            HardwareIdentity hwid = QuarivioEngine.AdminAuth?.GetLocalHardwareIdentity() ?? new HardwareIdentity { HardwareId = string.Empty };
            // Passing a null nonce override makes the encoder draw a random 32-byte nonce.
            return EncodeAuthenticatedPayloadV2(
                peerKey,
                kind,
                _identity?.DeviceId,
                recipientDeviceId,
                hwid,
                inner ?? Array.Empty<byte>(),
                null);
        }

        /// <summary>
        /// Body layout: version byte 2, kind byte, 32-byte nonce, five length-prefixed UTF-8 fields
        /// (sender id, recipient id, hardware id, LAN IPs, MACs), a 4-byte inner length and the
        /// inner bytes. The body is followed by HMAC-SHA256 over AuthDomain plus the body.
        /// TryDecodeAuthenticatedPayloadV2 reads this exact layout, so field order and limits must
        /// change on both sides together.
        /// </summary>
        internal static byte[] EncodeAuthenticatedPayloadV2(
            byte[] peerKey,
            FleetMessageKind kind,
            string senderDeviceId,
            string recipientDeviceId,
            HardwareIdentity senderHwid,
            byte[] inner,
            byte[] nonceOverride)
        {
            // Keys shorter than 16 bytes are refused; the pairwise key derived here is a 32-byte
            // HMAC-SHA256 output.
            if (peerKey == null || peerKey.Length < 16)
                throw new CryptographicException("Missing authentication key.");
            if (!SupportSessionManager.IsValidDeviceId(senderDeviceId) ||
                !SupportSessionManager.IsValidDeviceId(recipientDeviceId))
                throw new InvalidDataException("Invalid authenticated endpoint identity.");
            inner = inner ?? Array.Empty<byte>();
            // MaxAuthenticatedInnerBytes is 56 * 1024 = 57344 bytes; a larger payload throws
            // instead of being truncated.
            if (inner.Length > MaxAuthenticatedInnerBytes)
                throw new InvalidDataException("Authenticated payload is too large.");

            // Key material, nonces, intermediate buffers and the HMAC are
            // transient and cleared before returning.
            byte[] nonce = new byte[32];
            // The key is copied so the finally block can wipe it without clearing the caller's
            // array.
            byte[] key = new byte[peerKey.Length];
            byte[] authenticated = null;
            byte[] authenticatedMac = null;
            byte[] mac = null;
            try
            {
                Buffer.BlockCopy(peerKey, 0, key, 0, key.Length);
                // A caller-supplied nonce must be exactly 32 bytes and not all zero; it is copied
                // so the finally block wipes only the local copy.
                if (nonceOverride == null)
                {
                    using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                        rng.GetBytes(nonce);
                }
                else
                {
                    if (nonceOverride.Length != 32 || IsAllZero(nonceOverride))
                        throw new InvalidDataException("Invalid authentication nonce.");
                    Buffer.BlockCopy(nonceOverride, 0, nonce, 0, nonce.Length);
                }
                // An all-zero nonce is refused even when it comes from the random generator,
                // matching the decoder, which rejects all-zero nonces.
                if (IsAllZero(nonce))
                    throw new CryptographicException("Authentication nonce generation failed.");

                // A null identity becomes an empty one, so the hardware id and both lists encode
                // as empty fields.
                senderHwid = senderHwid ?? new HardwareIdentity { HardwareId = string.Empty };
                // Both lists are comma-joined into single fields limited by MaxIdentityListBytes;
                // the decoder splits them on commas.
                string lanIps = string.Join(",", senderHwid.LanIps ?? new List<string>());
                string macs = string.Join(",", senderHwid.MacAddresses ?? new List<string>());
                using (MemoryStream innerStream = new MemoryStream())
                using (BinaryWriter innerWriter = new BinaryWriter(innerStream, Encoding.UTF8))
                {
                    // The version byte 2 is the only value the decoder accepts.
                    innerWriter.Write((byte)2);
                    innerWriter.Write((byte)kind);
                    innerWriter.Write(nonce);
                    // Device ids must be non-blank, while the three identity fields may be empty.
                    WriteBoundedUtf8(innerWriter, senderDeviceId, 256, false);
                    WriteBoundedUtf8(innerWriter, recipientDeviceId, 256, false);
                    WriteBoundedUtf8(innerWriter, senderHwid.HardwareId ?? string.Empty, 256, true);
                    WriteBoundedUtf8(innerWriter, lanIps, MaxIdentityListBytes, true);
                    WriteBoundedUtf8(innerWriter, macs, MaxIdentityListBytes, true);
                    // BinaryWriter writes the inner length as a 4-byte little-endian Int32, which
                    // the decoder compares against the bytes remaining.
                    innerWriter.Write(inner.Length);
                    innerWriter.Write(inner);
                    authenticated = innerStream.ToArray();
                }

                // The MAC input is AuthDomain followed by the body, but only the body is sent.
                // This domain prefix keeps these tags apart from other HMACs computed with the
                // same key.
                authenticatedMac = new byte[AuthDomain.Length + authenticated.Length];
                Buffer.BlockCopy(AuthDomain, 0, authenticatedMac, 0, AuthDomain.Length);
                Buffer.BlockCopy(authenticated, 0, authenticatedMac, AuthDomain.Length, authenticated.Length);
                using (HMACSHA256 hmac = new HMACSHA256(key))
                    mac = hmac.ComputeHash(authenticatedMac);

                // The envelope is the body followed by the 32-byte tag; the decoder treats the
                // last 32 bytes as the tag.
                byte[] protectedEnvelope = new byte[authenticated.Length + 32];
                Buffer.BlockCopy(authenticated, 0, protectedEnvelope, 0, authenticated.Length);
                Buffer.BlockCopy(mac, 0, protectedEnvelope, authenticated.Length, 32);
                // 1048576 bytes is also the decoder's upper limit on payload length.
                if (protectedEnvelope.Length > 1048576)
                    throw new InvalidDataException("Authenticated envelope is too large.");
                return protectedEnvelope;
            }
            finally
            {
                // Every intermediate buffer is wiped, including the copied key; the returned
                // envelope is a separate array and is not cleared.
                Array.Clear(nonce, 0, nonce.Length);
                Array.Clear(key, 0, key.Length);
                if (authenticated != null) Array.Clear(authenticated, 0, authenticated.Length);
                if (authenticatedMac != null) Array.Clear(authenticatedMac, 0, authenticatedMac.Length);
                if (mac != null) Array.Clear(mac, 0, mac.Length);
            }
        }

        private bool TryUnwrapAuth(OpenedFleetPacket packet, out byte[] inner,
                                   out HardwareIdentity senderHwid)
        {
            inner = null;
            // senderHwid starts as an empty identity, so a failure does not hand the caller null.
            senderHwid = new HardwareIdentity();
            if (packet == null) return false;

            byte[] peerKey = null;
            byte[] nonce = null;
            try
            {
                FleetPeer peer;
                // A key is derived only for a sender that discovery has pinned with the same id,
                // fingerprint and public key as the packet claims.
                if (!TryGetPinnedPeer(packet, out peer)) return false;
                peerKey = DerivePairwiseSupportKey(peer);
                if (peerKey == null) return false;
                // The expected kind, the outer sender id and this device's id all go into the
                // decode, so an envelope sealed for another kind, sender or recipient fails here.
                if (!TryDecodeAuthenticatedPayloadV2(peerKey, packet.Kind, packet.SenderDeviceId,
                        _identity?.DeviceId, packet.Plaintext, out inner, out senderHwid))
                    return false;
                // Guards the nonce copy below, which reads bytes 2 through 33 of Plaintext.
                if (packet.Plaintext == null || packet.Plaintext.Length < 34)
                {
                    ClearSecret(inner);
                    inner = null;
                    return false;
                }

                // The authenticated nonce follows the version and kind bytes.
                nonce = new byte[32];
                // Offsets follow the encoder: byte 0 is the version, byte 1 the kind, and bytes 2
                // to 33 the nonce.
                Buffer.BlockCopy(packet.Plaintext, 2, nonce, 0, nonce.Length);
                // The replay check runs only after the MAC has passed, so unauthenticated packets
                // cannot add entries. Each entry is stamped to expire two minutes from now, and a
                // repeated sender-plus-nonce pair is refused.
                if (!TryRememberAuthenticatedNonce(packet.SenderDeviceId, nonce,
                        DateTime.UtcNow.AddMinutes(2)))
                {
                    ClearSecret(inner);
                    inner = null;
                    senderHwid = new HardwareIdentity();
                    return false;
                }
                return true;
            }
            finally
            {
                // The nonce copy and the derived pairwise key are wiped on every exit path; inner
                // is wiped only on the failure paths above.
                ClearSecret(nonce);
                ClearSecret(peerKey);
            }
        }

        internal static bool TryDecodeAuthenticatedPayloadV2(byte[] peerKey,
                                                     FleetMessageKind expectedKind,
                                                     string outerSenderDeviceId,
                                                     string localRecipientDeviceId,
                                                     byte[] payload,
                                                     out byte[] inner,
                                                     out HardwareIdentity senderHwid)
        {
            inner = null;
            senderHwid = new HardwareIdentity();
            if (peerKey == null || peerKey.Length < 16) return false;
            // Payloads under 80 or over 1048576 bytes are rejected before any hashing is done.
            if (payload == null || payload.Length < 80 ||
                payload.Length > 1048576)
                return false;
            if (!SupportSessionManager.IsValidDeviceId(outerSenderDeviceId) ||
                !SupportSessionManager.IsValidDeviceId(localRecipientDeviceId))
                return false;

            // The last 32 bytes are the tag; everything before them is the authenticated body.
            int authenticatedLength = payload.Length - 32;
            byte[] key = new byte[peerKey.Length];
            byte[] authenticated = new byte[authenticatedLength];
            byte[] authenticatedMac = new byte[AuthDomain.Length + authenticatedLength];
            byte[] expectedMac = null;
            try
            {
                Buffer.BlockCopy(peerKey, 0, key, 0, key.Length);
                Buffer.BlockCopy(payload, 0, authenticated, 0, authenticatedLength);
                Buffer.BlockCopy(AuthDomain, 0, authenticatedMac, 0, AuthDomain.Length);
                Buffer.BlockCopy(authenticated, 0, authenticatedMac, AuthDomain.Length,
                                 authenticatedLength);
                using (HMACSHA256 hmac = new HMACSHA256(key))
                    expectedMac = hmac.ComputeHash(authenticatedMac);
                // The MAC is verified before any field is parsed, and ConstantEqualsAt compares
                // all 32 bytes without stopping at the first difference.
                if (!ConstantEqualsAt(expectedMac, payload, authenticatedLength, 32))
                    return false;

                using (BinaryReader reader = new BinaryReader(
                    new MemoryStream(authenticated, writable: false), Encoding.UTF8))
                {
                    if (reader.ReadByte() != 2) return false;
                    if (reader.ReadByte() != (byte)expectedKind) return false;
                    // ReadExact returns null rather than a short array, so a truncated body fails
                    // here.
                    byte[] sessionNonce = ReadExact(reader, 32);
                    if (sessionNonce == null || IsAllZero(sessionNonce)) return false;
                    string senderDeviceId, recipientDeviceId, hwid, lanIps, macs;
                    if (!TryReadBoundedUtf8(reader, 256, false, out senderDeviceId) ||
                        !TryReadBoundedUtf8(reader, 256, false, out recipientDeviceId) ||
                        !TryReadBoundedUtf8(reader, 256, true, out hwid) ||
                        !TryReadBoundedUtf8(reader, MaxIdentityListBytes, true, out lanIps) ||
                        !TryReadBoundedUtf8(reader, MaxIdentityListBytes, true, out macs))
                        return false;
                    // The ids inside the MAC must equal the outer packet's sender and this device,
                    // which binds the envelope to one direction between two devices.
                    if (!SupportSessionManager.IsValidDeviceId(senderDeviceId) ||
                        !SupportSessionManager.IsValidDeviceId(recipientDeviceId) ||
                        !string.Equals(senderDeviceId, outerSenderDeviceId, StringComparison.Ordinal) ||
                        !string.Equals(recipientDeviceId, localRecipientDeviceId, StringComparison.Ordinal))
                        return false;
                    // Example: with 100 bytes left after the length field, only a length of 100
                    // passes. Any other value, a negative one or one above
                    // MaxAuthenticatedInnerBytes fails.
                    int innerLength = reader.ReadInt32();
                    if (innerLength < 0 || innerLength > MaxAuthenticatedInnerBytes ||
                        innerLength != reader.BaseStream.Length - reader.BaseStream.Position)
                        return false;
                    byte[] innerPayload = ReadExact(reader, innerLength);
                    // The position test confirms that no trailing bytes follow the inner payload.
                    if (innerPayload == null || reader.BaseStream.Position != reader.BaseStream.Length)
                        return false;
                    List<string> lanIpList, macList;
                    // A malformed identity list rejects the whole envelope, and the inner payload
                    // read so far is wiped first.
                    if (!TrySplitIdentityList(lanIps, out lanIpList) ||
                        !TrySplitIdentityList(macs, out macList))
                    {
                        Array.Clear(innerPayload, 0, innerPayload.Length);
                        return false;
                    }
                    senderHwid = new HardwareIdentity { HardwareId = hwid };
                    senderHwid.LanIps.AddRange(lanIpList);
                    senderHwid.MacAddresses.AddRange(macList);
                    inner = innerPayload;
                    return true;
                }
            }
            catch
            {
                // Any read past the end or decoding exception lands here, and the method returns
                // false with empty outputs.
                if (inner != null) Array.Clear(inner, 0, inner.Length);
                inner = null;
                senderHwid = new HardwareIdentity();
                return false;
            }
            finally
            {
                // The key copy and both MAC buffers are wiped whether decoding succeeded or not.
                Array.Clear(key, 0, key.Length);
                Array.Clear(authenticated, 0, authenticated.Length);
                Array.Clear(authenticatedMac, 0, authenticatedMac.Length);
                if (expectedMac != null) Array.Clear(expectedMac, 0, expectedMac.Length);
            }
        }

        // ---- Keys, leases, nonces and the active-session envelope -------

        /// <summary>
        /// Largest inner payload an authenticated envelope carries; sized so a sealed packet
        /// still fits one UDP datagram.
        /// </summary>
        internal const int MaxAuthenticatedInnerBytes = 56 * 1024;
        /// <summary>Longest comma-joined LAN IP or MAC list in an authentication envelope.</summary>
        internal const int MaxIdentityListBytes = 1024;
        /// <summary>
        /// Upper bound on the replay table. When it is reached, expired entries are pruned, and new
        /// envelopes are refused while it stays full.
        /// </summary>
        private const int MaxRememberedNonces = 8192;
        /// <summary>
        /// First byte of every active-session envelope; the unwrap path rejects any other value.
        /// </summary>
        private const byte ActiveSessionEnvelopeVersion = 1;

        /// <summary>
        /// Keys are the sender id, a colon and the Base64 nonce, so the same nonce from two senders
        /// makes two entries; values are UTC expiry times. The table is static and shared by every
        /// FleetSupport instance.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> _authenticatedNonces =
            new ConcurrentDictionary<string, DateTime>(StringComparer.Ordinal);

        private static void ClearSecret(byte[] secret)
        {
            // Null-tolerant wipe used on all secret buffers in this class.
            if (secret != null) Array.Clear(secret, 0, secret.Length);
        }

        /// <summary>Discovery and the content channel share one phrase-derived key.</summary>
        private static byte[] SharedPhraseBytes() => FleetDiscovery.SharedPhraseBytes();

        /// <summary>
        /// Pairwise key for the authentication envelope: the static-static ECDH secret with the
        /// two device ids in ordinal order, so both ends derive the same key. Null for a peer
        /// whose key does not match its id and fingerprint.
        /// </summary>
        private byte[] DerivePairwiseSupportKey(FleetPeer peer)
        {
            // A missing local identity, a null peer or a peer whose key does not match its id and
            // fingerprint yields null rather than a key.
            if (_identity == null || peer == null || !FleetDiscovery.ValidatePeerIdentity(peer)) return null;
            byte[] shared = null, info = null;
            try
            {
                shared = _identity.DeriveSharedSecret(peer.StaticPublicBlob);
                string self = _identity.DeviceId;
                // Example: if this device is "b" and the peer is "a", both ends use low "a" and
                // high "b", so both hash PairwiseSupportDomain + "a\0b" and derive the same key.
                string low = string.CompareOrdinal(self, peer.DeviceId) < 0 ? self : peer.DeviceId;
                string high = ReferenceEquals(low, self) ? peer.DeviceId : self;
                byte[] ids = Encoding.UTF8.GetBytes(low + "\0" + high);
                info = new byte[PairwiseSupportDomain.Length + ids.Length];
                Buffer.BlockCopy(PairwiseSupportDomain, 0, info, 0, PairwiseSupportDomain.Length);
                Buffer.BlockCopy(ids, 0, info, PairwiseSupportDomain.Length, ids.Length);
                // The ECDH shared secret keys the HMAC, and the domain plus ordered ids are the
                // message; the 32-byte output is the pairwise key.
                using (var hmac = new HMACSHA256(shared)) return hmac.ComputeHash(info);
            }
            catch { return null; }
            finally
            {
                // The shared secret and the info buffer are wiped whether derivation succeeded or
                // threw.
                ClearSecret(shared);
                ClearSecret(info);
            }
        }

        /// <summary>
        /// The packet's sender as discovery has it pinned: same id, fingerprint and key, and a
        /// key that derives that id.
        /// </summary>
        private bool TryGetPinnedPeer(OpenedFleetPacket packet, out FleetPeer peer)
        {
            peer = null;
            // Requires discovery and a valid sender id before looking anything up.
            if (packet == null || _discovery == null || !SupportSessionManager.IsValidDeviceId(packet.SenderDeviceId)) return false;
            FleetPeer pinned = _discovery.GetPeerById(packet.SenderDeviceId);
            // All four must hold: the pinned record validates, its id matches the sender
            // ordinally, its fingerprint matches case-insensitively, and its stored public key
            // equals the one the packet carries.
            if (!FleetDiscovery.ValidatePeerIdentity(pinned) ||
                !string.Equals(pinned.DeviceId, packet.SenderDeviceId, StringComparison.Ordinal) ||
                !string.Equals(pinned.Fingerprint, packet.SenderFingerprint, StringComparison.OrdinalIgnoreCase) ||
                !FleetIdentity.PublicKeysEqual(pinned.StaticPublicBlob, packet.SenderStaticPublicBlob))
                return false;
            peer = pinned;
            return true;
        }

        /// <summary>Records a sender's envelope nonce; false when it was already seen.</summary>
        private static bool TryRememberAuthenticatedNonce(string senderDeviceId, byte[] nonce, DateTime expiresAtUtc)
        {
            // Invalid ids, null nonces and all-zero nonces are refused outright rather than
            // recorded.
            if (!SupportSessionManager.IsValidDeviceId(senderDeviceId) || nonce == null || IsAllZero(nonce)) return false;
            DateTime now = DateTime.UtcNow;
            // Pruning runs only when the table is full, so expired entries stay until then; the
            // scan works on a snapshot array.
            if (_authenticatedNonces.Count >= MaxRememberedNonces)
            {
                foreach (var entry in _authenticatedNonces.ToArray())
                    if (entry.Value <= now) _authenticatedNonces.TryRemove(entry.Key, out _);
                // With the table still full every new envelope is refused rather than forgetting
                // nonces that could be replayed.
                if (_authenticatedNonces.Count >= MaxRememberedNonces) return false;
            }
            // TryAdd fails when the key already exists, which is the replay case. An expired entry
            // that has not been pruned also refuses the same nonce.
            return _authenticatedNonces.TryAdd(senderDeviceId + ":" + Convert.ToBase64String(nonce), expiresAtUtc);
        }

        private static bool HasActiveSession(out RemotePermissions permissions)
        {
            SupportSessionManager manager = SupportSessionManager.Instance;
            // When no session is active the permissions are reported as None.
            permissions = manager.IsActive ? manager.Permissions : RemotePermissions.None;
            return manager.IsActive;
        }

        private static bool TryGetFreshAdministratorLease(out FleetManagementLeaseActor actor, out string error)
            => FleetManagementAuthorization.Current.TryGetFreshLease(out actor, out error);

        /// <summary>
        /// Discards the actor and error and returns only whether a fresh lease exists; WrapWithAuth
        /// uses it as a yes-or-no gate.
        /// </summary>
        private static bool HasFreshAdministratorLease()
            => TryGetFreshAdministratorLease(out _, out _);

        /// <summary>
        /// Requests that read or change another device on an administrator's behalf; each needs
        /// a fresh password lease on the sending side.
        /// </summary>
        internal static bool RequiresFreshAdminAuthorization(FleetMessageKind kind)
        {
            // Only these seven kinds require a lease in WrapWithAuth; every other kind, including
            // all session traffic, is sealed without one.
            switch (kind)
            {
                case FleetMessageKind.DiagnosticRequest:
                case FleetMessageKind.LogTailRequest:
                case FleetMessageKind.CommandRequest:
                case FleetMessageKind.UpdateBundlePush:
                case FleetMessageKind.UserAdminPush:
                case FleetMessageKind.UserCredentialQuery:
                case FleetMessageKind.ResetUserHwidRequest:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Envelope for active-session traffic: version | kind | session id (32) | sequence (8)
        /// | expiry ticks (8) | inner length (4) | inner | HMAC-SHA256 (32). The MAC key comes
        /// from the session token, and the per-kind sequence is checked against the session's
        /// replay window. Null when no session with this peer is active.
        /// </summary>
        private byte[] EncodeActiveSessionPayload(string peerDeviceId, FleetMessageKind kind, byte[] inner)
        {
            // Returns null for a null or oversized inner payload, or when the session manager has
            // no outbound context for this peer and kind.
            if (inner == null || inner.Length > MaxAuthenticatedInnerBytes) return null;
            byte[] sessionId = null, token = null, key = null, body = null;
            try
            {
                // The manager supplies the session id, the token, the next sequence number for
                // this kind and the expiry ticks; sequences are tracked per kind.
                if (!SupportSessionManager.Instance.TryGetOutboundPacketContext(peerDeviceId, (byte)kind,
                        out sessionId, out token, out long sequence, out long expiresTicks))
                    return null;
                using (var ms = new MemoryStream())
                using (var bw = new BinaryWriter(ms, Encoding.UTF8))
                {
                    // The version constant is a byte, so it is written as one byte, matching the
                    // reader's ReadByte.
                    bw.Write(ActiveSessionEnvelopeVersion);
                    bw.Write((byte)kind);
                    bw.Write(sessionId);
                    bw.Write(sequence);
                    bw.Write(expiresTicks);
                    bw.Write(inner.Length);
                    bw.Write(inner);
                    body = ms.ToArray();
                }
                // The key is HMAC-SHA256(token, SessionPacketKeyDomain + sessionId), so each
                // session has its own key.
                key = DeriveSessionPacketKey(token, sessionId);
                // This device is the sender and the peer the recipient, the reverse of the order
                // the receiver supplies when it recomputes the MAC.
                byte[] mac = ComputeSessionPacketMac(key, _identity.DeviceId, peerDeviceId, body);
                byte[] envelope = new byte[body.Length + mac.Length];
                Buffer.BlockCopy(body, 0, envelope, 0, body.Length);
                Buffer.BlockCopy(mac, 0, envelope, body.Length, mac.Length);
                return envelope;
            }
            finally
            {
                // The session id, token, key and body are wiped; the returned envelope is a
                // separate array.
                ClearSecret(sessionId);
                ClearSecret(token);
                ClearSecret(key);
                ClearSecret(body);
            }
        }

        /// <summary>Checks and strips the active-session envelope of an inbound packet.</summary>
        private bool TryUnwrapActiveSessionPayload(OpenedFleetPacket packet, out byte[] inner)
        {
            inner = null;
            byte[] payload = packet?.Plaintext;
            // The fixed overhead is 1 + 1 + 32 + 8 + 8 + 4 + 32 = 86 bytes, so the declared inner
            // length must equal the payload length minus 86.
            const int fixedBytes = 1 + 1 + 32 + 8 + 8 + 4 + 32;
            if (payload == null || payload.Length < fixedBytes || payload.Length > fixedBytes + MaxAuthenticatedInnerBytes ||
                _identity == null)
                return false;
            byte[] token = null, key = null, expected = null;
            try
            {
                byte[] sessionId;
                long sequence, expiresTicks;
                int length;
                // The reader spans only the body and stops before the 32-byte tag.
                using (var br = new BinaryReader(new MemoryStream(payload, 0, payload.Length - 32, false), Encoding.UTF8))
                {
                    if (br.ReadByte() != ActiveSessionEnvelopeVersion || br.ReadByte() != (byte)packet.Kind) return false;
                    sessionId = br.ReadBytes(32);
                    sequence = br.ReadInt64();
                    expiresTicks = br.ReadInt64();
                    length = br.ReadInt32();
                    // Example: a 186-byte payload must declare an inner length of exactly 100.
                    if (length < 0 || length != payload.Length - fixedBytes) return false;
                }
                // The manager checks the session id and expiry for this sender and returns the
                // token, which is needed before the MAC can be recomputed.
                if (!SupportSessionManager.Instance.TryGetInboundVerificationContext(packet.SenderDeviceId, sessionId, expiresTicks, out token))
                    return false;
                key = DeriveSessionPacketKey(token, sessionId);
                byte[] body = new byte[payload.Length - 32];
                Buffer.BlockCopy(payload, 0, body, 0, body.Length);
                // Here the peer is the sender and this device the recipient, matching the order
                // EncodeActiveSessionPayload used on the other end.
                expected = ComputeSessionPacketMac(key, packet.SenderDeviceId, _identity.DeviceId, body);
                if (!ConstantEqualsAt(expected, payload, body.Length, 32)) return false;
                // The sequence is committed only after the MAC passed, so forged packets cannot
                // burn sequence numbers.
                if (!SupportSessionManager.Instance.TryCommitInboundSequence(packet.SenderDeviceId, sessionId, (byte)packet.Kind, sequence))
                    return false;
                // The inner bytes start at offset 54, which is 86 minus the 32-byte tag.
                inner = new byte[length];
                Buffer.BlockCopy(payload, fixedBytes - 32, inner, 0, length);
                return true;
            }
            catch { return false; }
            finally
            {
                ClearSecret(token);
                ClearSecret(key);
                ClearSecret(expected);
            }
        }

        private static byte[] DeriveSessionPacketKey(byte[] token, byte[] sessionId)
        {
            // The key is HMAC-SHA256 keyed by the token over SessionPacketKeyDomain followed by
            // the session id; the input buffer is wiped afterwards.
            byte[] input = new byte[SessionPacketKeyDomain.Length + sessionId.Length];
            Buffer.BlockCopy(SessionPacketKeyDomain, 0, input, 0, SessionPacketKeyDomain.Length);
            Buffer.BlockCopy(sessionId, 0, input, SessionPacketKeyDomain.Length, sessionId.Length);
            try { using (var hmac = new HMACSHA256(token)) return hmac.ComputeHash(input); }
            finally { ClearSecret(input); }
        }

        private static byte[] ComputeSessionPacketMac(byte[] key, string senderDeviceId, string recipientDeviceId, byte[] body)
        {
            // The MAC input is SessionPacketDomain, sender id, NUL, recipient id, NUL and then the
            // body. The NUL separators keep id pairs such as "ab" and "c" apart from "a" and "bc".
            byte[] ids = Encoding.UTF8.GetBytes(senderDeviceId + "\0" + recipientDeviceId + "\0");
            byte[] input = new byte[SessionPacketDomain.Length + ids.Length + body.Length];
            Buffer.BlockCopy(SessionPacketDomain, 0, input, 0, SessionPacketDomain.Length);
            Buffer.BlockCopy(ids, 0, input, SessionPacketDomain.Length, ids.Length);
            Buffer.BlockCopy(body, 0, input, SessionPacketDomain.Length + ids.Length, body.Length);
            try { using (var hmac = new HMACSHA256(key)) return hmac.ComputeHash(input); }
            finally { ClearSecret(input); }
        }

        private static bool TrySplitIdentityList(string csv, out List<string> values)
        {
            values = new List<string>();
            // A null or empty string is a valid empty list.
            if (string.IsNullOrEmpty(csv)) return true;
            // Empty entries from consecutive commas are dropped, so "a,,b" gives two entries.
            string[] raw = csv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // More than 64 entries fails the whole list, as does any entry that is blank, longer
            // than 128 characters or contains a control character.
            if (raw.Length > 64) return false;
            foreach (string item in raw)
            {
                if (string.IsNullOrWhiteSpace(item) || item.Length > 128 ||
                    ContainsControl(item))
                    return false;
                values.Add(item);
            }
            return true;
        }

        private static void WriteBoundedUtf8(BinaryWriter writer, string value,
                                             int maxBytes, bool allowEmpty)
        {
            // Null is written as empty. A required field must not be blank, and no field may
            // contain control characters.
            value = value ?? string.Empty;
            if ((!allowEmpty && string.IsNullOrWhiteSpace(value)) ||
                ContainsControl(value))
                throw new InvalidDataException("Invalid text field.");
            byte[] encoded = StrictUtf8.GetBytes(value);
            // The limit applies to encoded bytes, not characters. The ushort check keeps the
            // 2-byte length prefix from wrapping when maxBytes exceeds 65535.
            if (encoded.Length > maxBytes || encoded.Length > ushort.MaxValue)
                throw new InvalidDataException("Text field is too large.");
            // The field is a 2-byte length followed by the bytes, the format TryReadBoundedUtf8
            // expects.
            writer.Write((ushort)encoded.Length);
            writer.Write(encoded);
        }

        private static bool TryReadBoundedUtf8(BinaryReader reader, int maxBytes,
                                               bool allowEmpty, out string value)
        {
            value = null;
            // At least two bytes must remain for the length prefix, so a short buffer fails
            // without an exception.
            if (reader == null || reader.BaseStream.Length - reader.BaseStream.Position < 2)
                return false;
            int length = reader.ReadUInt16();
            // The declared length must fit both the field limit and the bytes left in the stream;
            // a zero length is refused for required fields.
            if (length > maxBytes || length > reader.BaseStream.Length - reader.BaseStream.Position ||
                (!allowEmpty && length == 0))
                return false;
            byte[] encoded = ReadExact(reader, length);
            if (encoded == null) return false;
            // A decoding exception from StrictUtf8 turns into a false result.
            try { value = StrictUtf8.GetString(encoded); }
            catch { return false; }
            // The same content rules as the writer apply after decoding, so an empty, blank or
            // control-bearing value fails a required field.
            if ((!allowEmpty && string.IsNullOrWhiteSpace(value)) ||
                ContainsControl(value))
            {
                value = null;
                return false;
            }
            return true;
        }

        private static byte[] ReadExact(BinaryReader reader, int length)
        {
            // Returns null instead of a short array when fewer bytes remain than requested.
            if (reader == null || length < 0 ||
                length > reader.BaseStream.Length - reader.BaseStream.Position) return null;
            byte[] data = reader.ReadBytes(length);
            return data.Length == length ? data : null;
        }

        private static bool ContainsControl(string value)
        {
            // A null string counts as containing no control characters.
            if (value == null) return false;
            foreach (char ch in value)
                if (char.IsControl(ch)) return true;
            return false;
        }

        private static bool IsBoundedFleetText(string value, int maximumUtf8Bytes, bool allowEmpty)
        {
            // Unlike WriteBoundedUtf8, null is refused, and emptiness is judged by length, so a
            // whitespace-only string passes even when allowEmpty is false.
            if (value == null || (!allowEmpty && value.Length == 0) || ContainsControl(value))
                return false;
            // The limit is measured in StrictUtf8 bytes; an encoding exception gives false.
            try { return StrictUtf8.GetByteCount(value) <= maximumUtf8Bytes; }
            catch { return false; }
        }

        private static bool IsAllZero(byte[] value)
        {
            // Null and empty arrays count as all zero, which the nonce checks then treat as
            // invalid.
            if (value == null || value.Length == 0) return true;
            int combined = 0;
            // Every byte is OR-ed in, so the loop scans the whole array instead of stopping at the
            // first non-zero byte.
            for (int i = 0; i < value.Length; i++) combined |= value[i];
            return combined == 0;
        }

        private static bool ConstantEqualsAt(byte[] expected, byte[] actual,
                                             int actualOffset, int length)
        {
            // Writing the bound as actualOffset > actual.Length - length avoids overflowing offset
            // plus length. expected must be exactly length bytes long.
            if (expected == null || actual == null || expected.Length != length ||
                actualOffset < 0 || length < 0 ||
                actualOffset > actual.Length - length)
                return false;
            int diff = 0;
            // XOR differences are accumulated over all length bytes, so the loop runs the same
            // number of steps whether or not a mismatch occurs.
            for (int i = 0; i < length; i++) diff |= expected[i] ^ actual[actualOffset + i];
            return diff == 0;
        }
    }
}
