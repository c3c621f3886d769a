/*
 * Manages this device's single remote support session. An admin peer's request is checked and held
 * as pending, with a 60-second auto-deny timer. Begin or BeginPending then turns it into an active
 * session by installing a 32-byte token, an HMAC-derived session id, permissions, an expiry timer
 * and zeroed per-channel sequence state. While the session is active, packet code takes outbound
 * context (copied key material plus the next sequence on a channel) and inbound verification
 * context. It commits inbound sequences either through a 64-entry sliding replay window or through
 * a strict next-in-order check. All mutable instance state sits behind one lock, while
 * StateChanged and PendingRequestArrived are raised after the lock is released, with subscriber
 * exceptions swallowed; End, called directly or by the expiry timer, wipes keys, sequences,
 * permissions and any pending request.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Quarivio.Core.Fleet;
using Quarivio.Core.Logging;

namespace Quarivio.Core
{
    /// <summary>
    /// Snapshot of an admin peer's request to start a session. IsValidPendingRequest decides which
    /// field values are acceptable. The manager stores and hands out only copies made by
    /// CloneRequest, so a caller changing its own instance never changes the queued one.
    /// </summary>
    public class PendingSessionRequest
    {
        public string AdminDeviceId;
        public string AdminLabel;
        public string AdminDeviceName;
        public string AdminFingerprint;
        public string AdminConnectionId;
        public bool IsManagementIdentityEnrolled;
        public bool IsFleetManagementEnabled;
        public RemotePermissions RequestedPermissions;
        /// <summary>
        /// Must be greater than zero and at most MaximumSessionDuration for the request to be
        /// valid; a plain Begin made while this request is pending may not run longer than it.
        /// </summary>
        public TimeSpan RequestedDuration;
        /// <summary>
        /// RegisterPending overwrites this with the time the request was queued, so any value the
        /// caller sets is discarded; it also takes part in PendingRequestsEqual, which tells two
        /// requests with the same correlation id apart.
        /// </summary>
        public DateTime ReceivedAtUtc;
        /// <summary>
        /// Must be greater than zero; zero or a negative value makes the whole request invalid.
        /// </summary>
        public long CorrelationId;
    }

    public class SupportSessionManager
    {
        /// <summary>
        /// Upper bound on how long an outbound packet stays valid from the moment its context is
        /// taken; TryGetOutboundPacketContext also caps it at the session's own expiry.
        /// </summary>
        private static readonly TimeSpan ActivePacketLifetime = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Tolerance applied on both sides of the inbound expiry check, so a packet from a peer
        /// whose clock is up to two minutes off is still accepted.
        /// </summary>
        private static readonly TimeSpan PacketExpiryClockSkew = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Fixed label used as the HMAC message in DeriveSessionId; the session token is the HMAC
        /// key, so each token yields its own 32-byte id.
        /// </summary>
        private static readonly byte[] SessionIdDomain =
            Encoding.ASCII.GetBytes("Quarivio.Remote.Session.Id.v1\0");

        /// <summary>
        /// Lazy creates one shared instance the first time Instance is read, and its default mode
        /// makes that first creation thread-safe.
        /// </summary>
        private static readonly Lazy<SupportSessionManager> _instance =
            new Lazy<SupportSessionManager>(() => new SupportSessionManager());

        /// <summary>
        /// Guards every mutable instance field below; each property getter and state transition
        /// takes it, and events are raised only after it is released so handlers never run while it
        /// is held.
        /// </summary>
        private readonly object _lock = new object();
        public const int SessionTokenSize = 32;
        public const int SessionIdSize = 32;
        /// <summary>
        /// How far behind the highest committed sequence the replay bitmap can still track; it
        /// equals the 64 bits of one ulong bitmap per channel.
        /// </summary>
        internal const int SessionReplayWindowSize = 64;
        /// <summary>
        /// Both limits are checked in IsBoundedText against the UTF-16 length and the UTF-8 byte
        /// count of the text.
        /// </summary>
        public const int MaxDeviceIdBytes = 256;
        public const int MaxAdminLabelBytes = 128;
        /// <summary>
        /// Any permission bit outside this mask makes IsKnownPermissionSet fail, so a request,
        /// Begin or UpdatePermissions carrying an unlisted flag is refused.
        /// </summary>
        public const RemotePermissions KnownPermissionMask =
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
            RemotePermissions.ProcessControl;

        /// <summary>
        /// Hard cap checked both when a pending request is validated and again in BeginCore.
        /// </summary>
        public static readonly TimeSpan MaximumSessionDuration = TimeSpan.FromHours(4);

        private string   _adminLabel;
        private string   _adminDeviceId;
        private byte[]   _sessionToken;
        private byte[]   _sessionId;
        /// <summary>
        /// Per-channel counters indexed by a byte channel number, so 256 entries cover every
        /// possible channel without a range check; all three arrays are zeroed when a session
        /// begins and when it ends.
        /// </summary>
        private readonly long[] _outboundSequenceByChannel = new long[256];
        /// <summary>
        /// Highest inbound sequence committed on each channel; zero means nothing has been
        /// committed on that channel yet.
        /// </summary>
        private readonly long[] _highestInboundSequenceByChannel = new long[256];
        /// <summary>
        /// Bit n set means sequence (highest minus n) was already accepted on that channel; bit 0
        /// is the highest itself.
        /// </summary>
        private readonly ulong[] _inboundReplayBitmapByChannel = new ulong[256];
        /// <summary>
        /// DateTime.MinValue means no session; IsActiveLocked also requires the current time to be
        /// before this value.
        /// </summary>
        private DateTime _expiresAtUtc = DateTime.MinValue;
        private DateTime _startedAtUtc = DateTime.MinValue;
        private RemotePermissions _permissions;
        /// <summary>
        /// Permissions granted at Begin. UpdatePermissions may only pick subsets of this, so a
        /// session can narrow its rights and later restore them, but never widen them past what it
        /// started with.
        /// </summary>
        private RemotePermissions _permissionCeiling;
        private Timer _expiryTimer;
        private Timer _pendingTimeoutTimer;

        public static SupportSessionManager Instance => _instance.Value;

        // Fired when session starts, ends, or permissions change. Subscribers
        // must marshal to UI thread themselves if needed.
        public event EventHandler StateChanged;

        // Phase B-3 — fired when a new peer sends Request. Phase B-3 now gates
        // the answer: Approve/Deny/timeout. Fired on the receive thread; UI
        // subscribers marshal themselves.
        public event EventHandler<PendingSessionRequest> PendingRequestArrived;

        public bool IsActive
        {
            // Active means a session was started and its expiry has not been reached, even if the
            // expiry timer has not yet run End.
            get { lock (_lock) return IsActiveLocked(); }
        }

        public DateTime ExpiresAtUtc
        {
            get { lock (_lock) return _expiresAtUtc; }
        }

        public DateTime StartedAtUtc
        {
            get { lock (_lock) return _startedAtUtc; }
        }

        public string AdminLabel
        {
            get { lock (_lock) return _adminLabel; }
        }

        public string AdminDeviceId
        {
            get { lock (_lock) return _adminDeviceId; }
        }

        public RemotePermissions Permissions
        {
            get { lock (_lock) return _permissions; }
        }

        // ─── Phase B-3: pending request holding area ────────────────
        // Set when peer sends Request, awaiting user Approve/Deny/timeout.
        // Cleared on Approve, Deny, or timeout.
        private PendingSessionRequest _pending;

        public bool IsPending
        {
            get { lock (_lock) return _pending != null; }
        }

        public PendingSessionRequest PendingRequest
        {
            // Hands out a copy, so callers never hold the stored instance; IsCurrentPending
            // compares field values rather than references for that reason.
            get { lock (_lock) return CloneRequest(_pending); }
        }

        // Returned session token. Only valid when IsActive == true.
        public byte[] SessionToken
        {
            get
            {
                lock (_lock)
                {
                    // Returns a fresh copy that the caller may keep or wipe without touching the
                    // stored token; null as soon as the expiry time passes, even before End clears
                    // the fields.
                    if (!IsActiveLocked() || _sessionToken == null ||
                        _sessionToken.Length != SessionTokenSize)
                        return null;

                    byte[] r = new byte[SessionTokenSize];
                    System.Buffer.BlockCopy(_sessionToken, 0, r, 0, r.Length);
                    return r;
                }
            }
        }

        public byte[] SessionId
        {
            get
            {
                lock (_lock)
                {
                    if (!IsActiveLocked() || _sessionId == null ||
                        _sessionId.Length != SessionIdSize)
                        return null;
                    byte[] r = new byte[SessionIdSize];
                    System.Buffer.BlockCopy(_sessionId, 0, r, 0, r.Length);
                    return r;
                }
            }
        }

        public TimeSpan TimeRemaining
        {
            get
            {
                lock (_lock)
                {
                    // With no session the expiry is MinValue, so the difference is negative and is
                    // clamped to zero, as is any session past its expiry.
                    TimeSpan r = _expiresAtUtc - DateTime.UtcNow;
                    return r > TimeSpan.Zero ? r : TimeSpan.Zero;
                }
            }
        }

        public TimeSpan Elapsed
        {
            get
            {
                lock (_lock)
                {
                    // MinValue start means no session has started or End has reset it.
                    if (_startedAtUtc == DateTime.MinValue)
                        return TimeSpan.Zero;
                    TimeSpan r = DateTime.UtcNow - _startedAtUtc;
                    return r > TimeSpan.Zero ? r : TimeSpan.Zero;
                }
            }
        }

        // ─── Phase B-3: pending request management ─────────────────

        // True only if permissions contains no bits outside the known mask
        // and, unless allowNone is set, is not None.
        // NOTE: checks only the enum's range against the known mask — it does
        // NOT verify that composite bits form a coherent grant. For example
        // Control alone (without View) passes this check.
        public static bool IsKnownPermissionSet(RemotePermissions permissions, bool allowNone = false)
        {
            if (!allowNone && permissions == RemotePermissions.None)
                return false;
            // Example: View | Chat leaves no bits outside the mask and passes, while None passes
            // only when allowNone is true.
            return (permissions & ~KnownPermissionMask) == RemotePermissions.None;
        }

        public static bool IsValidDeviceId(string value)
        {
            return IsBoundedText(value, MaxDeviceIdBytes, identifier: true);
        }

        public static bool IsValidAdminLabel(string value)
        {
            return IsBoundedText(value, MaxAdminLabelBytes, identifier: true);
        }

        public static bool IsValidPendingRequest(PendingSessionRequest request)
        {
            // A correlation id of zero or less is refused before any string is examined.
            if (request == null || request.CorrelationId <= 0)
                return false;
            if (!IsValidDeviceId(request.AdminDeviceId) ||
                !IsValidAdminLabel(request.AdminLabel))
                return false;
            // The normalized connection id must be exactly nine characters and equal the id
            // derived from AdminDeviceId, which ties the claimed connection id to the device id in
            // the same request.
            string connectionId = FleetIdentity.NormalizeConnectionId(request.AdminConnectionId);
            if (!IsValidAdminLabel(request.AdminDeviceName) ||
                !FleetSupport.IsFullPublicKeyFingerprint(request.AdminFingerprint) ||
                connectionId.Length != 9 ||
                !string.Equals(
                    connectionId,
                    FleetIdentity.DeriveConnectionId(request.AdminDeviceId),
                    StringComparison.Ordinal))
                return false;
            if (!IsKnownPermissionSet(request.RequestedPermissions))
                return false;
            // Duration must be a positive value within the per-session cap.
            return request.RequestedDuration > TimeSpan.Zero &&
                   request.RequestedDuration <= MaximumSessionDuration;
        }

        // Atomically register an incoming Request from a peer. Returns false
        // if a session is already active or a request is already pending.
        // UI subscribers to PendingRequestArrived may Approve/Deny from any
        // context. The 60s auto-deny timer is registered here; cancellation
        // happens in BeginPending, ClearPending or End.
        public bool RegisterPending(PendingSessionRequest request)
        {
            // Validation happens before the lock, so a malformed request never touches shared
            // state or raises an event.
            if (!IsValidPendingRequest(request))
                return false;

            PendingSessionRequest accepted;
            lock (_lock)
            {
                // Only one request or session exists at a time: a second request while one is
                // pending or active is refused, not queued.
                if (IsActiveLocked() || _pending != null)
                    return false;
                // The stored request is a copy with the manager's own receive time, so later
                // changes to the caller's object have no effect.
                accepted = CloneRequest(request);
                accepted.ReceivedAtUtc = DateTime.UtcNow;
                _pending = accepted;

                // Drops any earlier timeout timer before creating the new one, so only one
                // auto-deny timer exists.
                DisposeTimer(ref _pendingTimeoutTimer);
                // The callback captures this exact stored instance; AutoDenyPending compares by
                // reference, so a timer left over from an earlier request cannot drop a newer one.
                _pendingTimeoutTimer = new Timer(
                    _ => AutoDenyPending(accepted),
                    null,
                    TimeSpan.FromSeconds(60),
                    Timeout.InfiniteTimeSpan);
                try { EventLogger.Instance.Info("RemoteSupport", "Pending session request from " + accepted.AdminLabel); } catch { }
            }

            // Subscribers get a further copy, so they cannot alter the queued request through the
            // event argument.
            try { PendingRequestArrived?.Invoke(this, CloneRequest(accepted)); }
            catch { }
            try { StateChanged?.Invoke(this, EventArgs.Empty); }
            catch { }
            return true;
        }

        // True iff the supplied instance is still the queue's active pending
        // request.
        public bool IsCurrentPending(PendingSessionRequest request)
        {
            if (request == null)
                return false;
            lock (_lock)
            {
                // Value comparison lets copies from PendingRequest or the event match; if either
                // side fails validation the result is false.
                return PendingRequestsEqual(_pending, request);
            }
        }

        private void AutoDenyPending(PendingSessionRequest request)
        {
            bool timedOut = false;
            lock (_lock)
            {
                // Only auto-deny if the queued request is still ours —
                // user may have already approved/denied between the timer
                // firing and us being called. Compare reference identity
                // against the captured request that started this timer.
                if (!ReferenceEquals(_pending, request))
                    return;
                _pending = null;
                // Disposing the timer from within its own callback just stops any further firing;
                // it was one-shot anyway.
                DisposeTimer(ref _pendingTimeoutTimer);
                timedOut = true;
                try { EventLogger.Instance.Info("RemoteSupport", "Pending request auto-denied (timeout)"); } catch { }
            }
            // StateChanged is raised only when this call actually removed the request, not when
            // the reference check above bailed out.
            if (timedOut)
                try { StateChanged?.Invoke(this, EventArgs.Empty); }
                catch { }
        }

        // Drop any queued pending request without approving. Used when the
        // peer disconnects mid-handshake — leaving stale state would block
        // future requests.
        public void ClearPending()
        {
            bool cleared;
            lock (_lock)
            {
                // Records whether anything was queued, so the event is raised only on a real
                // change; the timer is disposed either way.
                cleared = _pending != null;
                _pending = null;
                DisposeTimer(ref _pendingTimeoutTimer);
            }
            if (cleared)
                try { StateChanged?.Invoke(this, EventArgs.Empty); }
                catch { }
        }

        // Begin a remote support session.
        //
        // Args:
        //   adminDeviceId : ID of the peer device that will connect and send
        //       Input. Incoming Input packets from any other peer are dropped.
        //   adminLabel    : Human-readable label shown in the overlay
        //       ("Supported by <name>").
        //   duration      : Session lifetime. Must not exceed
        //       MaximumSessionDuration. The session automatically ends when
        //       this expires; the operator can always end it earlier via the
        //       overlay.
        //
        // Backwards-compatible overload: defaults to View+Control permissions
        // and a freshly-generated random token. Phase B-3 callers should use
        // the 5-arg overload below and pass the peer-supplied token + the
        // operator-approved permission set.
        public bool Begin(string adminDeviceId, string adminLabel, TimeSpan duration)
        {
            // View plus Control and a null token, which makes BeginCore generate a random token.
            return Begin(adminDeviceId, adminLabel, duration,
                         RemotePermissions.View | RemotePermissions.Control, null);
        }

        // Begin a session with explicit permissions and a peer-supplied token.
        // If `token` is null, a fresh CSPRNG token is generated. If `token` is
        // provided it MUST be exactly 32 bytes and not all zero; otherwise the
        // begin call fails (caller should send Deny).
        //
        // Returns false if a session is already active or args are invalid.
        public bool Begin(string adminDeviceId, string adminLabel,
                          TimeSpan duration, RemotePermissions permissions,
                          byte[] token)
        {
            return BeginCore(adminDeviceId, adminLabel, duration, permissions,
                             token, null, false);
        }

        /// <summary>
        /// Takes device id and label from the expected request and requires that the queued request
        /// still equals it field by field. An approval made from a stale copy therefore fails once
        /// the request was replaced, cleared or timed out.
        /// </summary>
        internal bool BeginPending(
            PendingSessionRequest expectedRequest,
            TimeSpan duration,
            RemotePermissions permissions,
            byte[] token)
        {
            if (!IsValidPendingRequest(expectedRequest))
                return false;
            return BeginCore(
                expectedRequest.AdminDeviceId,
                expectedRequest.AdminLabel,
                duration,
                permissions,
                token,
                expectedRequest,
                requireCurrentPending: true);
        }

        private bool BeginCore(
            string adminDeviceId,
            string adminLabel,
            TimeSpan duration,
            RemotePermissions permissions,
            byte[] token,
            PendingSessionRequest expectedPending,
            bool requireCurrentPending)
        {
            // All argument checks run before any allocation or locking, so an invalid call changes
            // nothing.
            if (!IsValidDeviceId(adminDeviceId) || !IsValidAdminLabel(adminLabel))
                return false;
            if (duration <= TimeSpan.Zero)
                return false;
            if (duration > MaximumSessionDuration)
                return false;
            if (!IsKnownPermissionSet(permissions))
                return false;
            // A supplied token must be exactly 32 bytes and not all zero, matching what
            // DeriveSessionId requires.
            if (token != null &&
                (token.Length != SessionTokenSize || IsAllZero(token)))
                return false;

            byte[] ownedToken = null;
            byte[] ownedSessionId = null;
            try
            {
                // Token generation and the HMAC run outside the lock to keep the locked section
                // short; the results are only installed inside it.
                ownedToken = new byte[SessionTokenSize];
                if (token == null)
                {
                    using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                    {
                        // Redraws in the case of an all-zero result, so a generated token always
                        // passes IsAllZero.
                        do { rng.GetBytes(ownedToken); }
                        while (IsAllZero(ownedToken));
                    }
                }
                else
                {
                    // Copies the caller's bytes, so the stored token is independent of the array
                    // passed in.
                    System.Buffer.BlockCopy(token, 0, ownedToken, 0, SessionTokenSize);
                }
                // The checks above already meet DeriveSessionId's conditions for its input, so for
                // these tokens it does not take its throw path.
                ownedSessionId = DeriveSessionId(ownedToken);

                lock (_lock)
                {
                    // Checked again under the lock because another thread may have started a
                    // session since the checks above.
                    if (IsActiveLocked())
                        return false;
                    // With requireCurrentPending the queued request must still equal
                    // expectedPending; otherwise a queued request, if any, constrains this direct
                    // Begin.
                    if (requireCurrentPending)
                    {
                        if (!PendingRequestsEqual(_pending, expectedPending))
                            return false;
                    }
                    else if (_pending != null &&
                        (!string.Equals(_pending.AdminDeviceId, adminDeviceId, StringComparison.Ordinal) ||
                         !string.Equals(_pending.AdminLabel, adminLabel, StringComparison.Ordinal) ||
                         ((permissions & ~_pending.RequestedPermissions) != RemotePermissions.None) ||
                         duration > _pending.RequestedDuration))
                    {
                        // Reached when a request is pending and this call differs from it in
                        // device id or label, asks for any permission the request did not, or runs
                        // longer than requested; with nothing pending these limits do not apply.
                        return false;
                    }

                    // Wipes any previous key arrays before replacing them.
                    ClearTokenLocked(ref _sessionToken);
                    ClearTokenLocked(ref _sessionId);
                    _sessionToken = ownedToken;
                    // Nulling the locals hands ownership to the fields, so the finally block does
                    // not wipe the arrays the session now uses.
                    ownedToken = null;
                    _sessionId = ownedSessionId;
                    ownedSessionId = null;
                    // Fresh counters mean the first outbound sequence on each channel is 1 and no
                    // inbound sequence counts as seen.
                    Array.Clear(_outboundSequenceByChannel, 0,
                        _outboundSequenceByChannel.Length);
                    Array.Clear(_highestInboundSequenceByChannel, 0,
                        _highestInboundSequenceByChannel.Length);
                    Array.Clear(_inboundReplayBitmapByChannel, 0,
                        _inboundReplayBitmapByChannel.Length);
                    _adminDeviceId   = adminDeviceId;
                    _adminLabel      = adminLabel;
                    _startedAtUtc    = DateTime.UtcNow;
                    // Example: a 90-minute duration sets the expiry exactly 90 minutes after the
                    // start time recorded on the line above.
                    _expiresAtUtc    = _startedAtUtc + duration;
                    _permissions     = permissions;
                    _permissionCeiling = permissions;
                    _pending         = null;
                    // Accepted session starts — cancel pending-request timer
                    // so it can't fire later and clobber the active session.
                    DisposeTimer(ref _pendingTimeoutTimer);

                    DisposeTimer(ref _expiryTimer);
                    // One-shot timer that calls End when the duration runs out; End is idempotent,
                    // so a call after a manual End just returns.
                    _expiryTimer = new Timer(_ => End("Auto-expired"), null,
                                             duration, Timeout.InfiniteTimeSpan);
                    try { EventLogger.Instance.Info("RemoteSupport",
                        "Session started for " + _adminLabel + " (" + duration.ToString() +
                        ", " + permissions.ToString() + ")"); } catch { }
                }
            }
            finally
            {
                // Runs on every exit path: on an early return or an exception the arrays are still
                // owned locally and get wiped here.
                if (ownedSessionId != null)
                    Array.Clear(ownedSessionId, 0, ownedSessionId.Length);
                if (ownedToken != null)
                    Array.Clear(ownedToken, 0, ownedToken.Length);
            }

            // Raised only on success, after the lock is released.
            try { StateChanged?.Invoke(this, EventArgs.Empty); }
            catch { }
            return true;
        }

        // Returns true if the provided deviceId matches the active admin.
        public bool IsAuthorizedSender(string senderDeviceId)
        {
            lock (_lock)
            {
                // False when no session is active, the id fails the bounded-text rules, or it
                // differs from the admin by ordinal comparison.
                return IsActiveLocked() &&
                       IsValidDeviceId(senderDeviceId) &&
                       string.Equals(_adminDeviceId, senderDeviceId,
                                     StringComparison.Ordinal);
            }
        }

        // Copy packet material and reserve an outbound sequence atomically.
        // This does not reserve any physical send slot. End clears the key so
        // a stale protected packet cannot be produced afterward.
        internal bool TryGetOutboundPacketContext(string peerDeviceId, byte channel,
            out byte[] sessionId, out byte[] token,
            out long sequence, out long expiresAtUtcTicks)
        {
            sessionId = null;
            token     = null;
            sequence  = 0;
            expiresAtUtcTicks = 0;
            lock (_lock)
            {
                // Refuses when the channel's counter has reached long.MaxValue, so the
                // pre-increment below cannot overflow; that channel then yields no more contexts
                // for the session.
                if (!IsActiveLocked() || !IsValidDeviceId(peerDeviceId) ||
                    !string.Equals(_adminDeviceId, peerDeviceId, StringComparison.Ordinal) ||
                    _sessionId == null ||
                    _sessionId.Length != SessionIdSize ||
                    _sessionToken == null ||
                    _sessionToken.Length != SessionTokenSize ||
                    _outboundSequenceByChannel[channel] == long.MaxValue)
                    return false;
                // After Begin the counter is zero, so the first call on a channel returns sequence
                // 1.
                sequence = ++_outboundSequenceByChannel[channel];
                // Example: with 10 seconds of session left the packet expires with the session,
                // while with 5 minutes left it expires 30 seconds from now.
                DateTime expiry = DateTime.UtcNow + ActivePacketLifetime;
                if (expiry > _expiresAtUtc)
                    expiry = _expiresAtUtc;
                expiresAtUtcTicks = expiry.Ticks;
                // Fresh copies for the caller, so wiping or holding them does not affect the
                // session's own arrays.
                sessionId = new byte[SessionIdSize];
                token = new byte[SessionTokenSize];
                System.Buffer.BlockCopy(_sessionId, 0, sessionId, 0, sessionId.Length);
                System.Buffer.BlockCopy(_sessionToken, 0, token, 0, token.Length);
                return true;
            }
        }

        internal bool TryGetOutboundPacketContext(string peerDeviceId, out byte[] sessionId,
            out byte[] token, out long sequence, out long expiresAtUtcTicks)
        {
            // Uses channel 0.
            return TryGetOutboundPacketContext(peerDeviceId, 0,
                out sessionId, out token, out sequence, out expiresAtUtcTicks);
        }

        // Verification material for a packet addressed to this device.
        // Returns a copy of the token only when the sender, session id and
        // packet expiry all match the active session.
        internal bool TryGetInboundVerificationContext(string senderDeviceId,
            byte[] candidateSessionId, long packetExpiresAtUtcTicks, out byte[] token)
        {
            token = null;
            lock (_lock)
            {
                if (!IsActiveLocked() || !IsValidDeviceId(senderDeviceId) ||
                    !string.Equals(_adminDeviceId, senderDeviceId, StringComparison.Ordinal) ||
                    candidateSessionId == null ||
                    candidateSessionId.Length != SessionIdSize ||
                    _sessionId == null || _sessionId.Length != SessionIdSize ||
                    _sessionToken == null || _sessionToken.Length != SessionTokenSize)
                    return false;

                // Compares all 32 bytes without an early exit, so the time taken does not depend
                // on where the first differing byte is.
                int diff = 0;
                for (int i = 0; i < SessionIdSize; i++)
                    diff |= candidateSessionId[i] ^ _sessionId[i];
                if (diff != 0)
                    return false;
                DateTime packetExpiry;
                // Tick values outside DateTime's range make the constructor throw, which counts as
                // a rejection.
                try { packetExpiry = new DateTime(packetExpiresAtUtcTicks, DateTimeKind.Utc); }
                catch { return false; }
                DateTime now = DateTime.UtcNow;
                // Example: a packet that expired one minute ago still passes, one that expired
                // three minutes ago fails, and one whose expiry lies more than two minutes beyond
                // the session's expiry also fails.
                if (packetExpiry <= now - PacketExpiryClockSkew ||
                    packetExpiry > _expiresAtUtc + PacketExpiryClockSkew)
                    return false;
                token = new byte[SessionTokenSize];
                System.Buffer.BlockCopy(_sessionToken, 0, token, 0, token.Length);
                return true;
            }
        }

        internal bool TryCommitInboundSequence(string senderDeviceId,
            byte[] candidateSessionId, long sequence)
        {
            // Uses channel 0.
            return TryCommitInboundSequence(senderDeviceId, candidateSessionId,
                0, sequence);
        }

        internal bool TryCommitInboundSequence(string senderDeviceId,
            byte[] candidateSessionId, byte channel, long sequence)
        {
            // Valid sequences start at 1; zero is also the array's marker for no sequence
            // committed.
            if (sequence <= 0)
                return false;
            lock (_lock)
            {
                if (!IsActiveLocked() || !IsValidDeviceId(senderDeviceId) ||
                    !string.Equals(_adminDeviceId, senderDeviceId, StringComparison.Ordinal) ||
                    candidateSessionId == null ||
                    candidateSessionId.Length != SessionIdSize ||
                    _sessionId == null || _sessionId.Length != SessionIdSize)
                    return false;
                int diff = 0;
                for (int i = 0; i < SessionIdSize; i++)
                    diff |= candidateSessionId[i] ^ _sessionId[i];
                if (diff != 0)
                    return false;

                long highest = _highestInboundSequenceByChannel[channel];
                ulong bitmap = _inboundReplayBitmapByChannel[channel];
                // The first packet on a channel is accepted whatever its number and becomes the
                // base of the window.
                if (highest == 0)
                {
                    _highestInboundSequenceByChannel[channel] = sequence;
                    _inboundReplayBitmapByChannel[channel] = 1;
                    return true;
                }
                if (sequence > highest)
                {
                    // Example: highest 10 and sequence 12 give advance 2, so the bitmap shifts
                    // left by 2 and bit 0 marks 12; an advance of 64 or more starts a new window
                    // holding only the new sequence.
                    long advance = sequence - highest;
                    _inboundReplayBitmapByChannel[channel] = advance >= SessionReplayWindowSize
                        ? 1
                        : (bitmap << (int)advance) | 1UL;
                    _highestInboundSequenceByChannel[channel] = sequence;
                    return true;
                }
                // Example: with highest 12, sequence 11 gives offset 1 and bit 2; it is accepted
                // once and refused on replay, while sequence 100 behind a highest of 164 is offset
                // 64 and always refused.
                long offset = highest - sequence;
                if (offset >= SessionReplayWindowSize)
                    return false;
                ulong bit = 1UL << (int)offset;
                if ((bitmap & bit) != 0)
                    return false;
                _inboundReplayBitmapByChannel[channel] = bitmap | bit;
                return true;
            }
        }

        internal bool TryCommitInboundSequenceStrict(string senderDeviceId,
            byte[] candidateSessionId, byte channel, long sequence)
        {
            if (sequence <= 0)
                return false;
            lock (_lock)
            {
                if (!IsActiveLocked() || !IsValidDeviceId(senderDeviceId) ||
                    !string.Equals(_adminDeviceId, senderDeviceId, StringComparison.Ordinal) ||
                    candidateSessionId == null ||
                    candidateSessionId.Length != SessionIdSize ||
                    _sessionId == null || _sessionId.Length != SessionIdSize)
                    return false;
                int diff = 0;
                for (int i = 0; i < SessionIdSize; i++)
                    diff |= candidateSessionId[i] ^ _sessionId[i];
                if (diff != 0)
                    return false;
                // Strict mode accepts only the next number: 1 when nothing was committed on the
                // channel, otherwise highest plus one, so any gap, reorder or duplicate is
                // refused.
                long current = _highestInboundSequenceByChannel[channel];
                long expected = current == 0 ? 1 : current + 1;
                if (current == long.MaxValue || sequence != expected)
                    return false;
                _highestInboundSequenceByChannel[channel] = sequence;
                // Leaves only bit 0 set, marking the new highest as seen.
                _inboundReplayBitmapByChannel[channel] = 1UL;
                return true;
            }
        }

        // Token verification: constant-time compare under the session lock.
        // Fails when no session is active or the token length is wrong.
        public bool ValidateToken(byte[] token)
        {
            // Fixed 32-byte buffer, so the compare loop below always covers the same number of
            // bytes whatever length was supplied.
            byte[] safe = new byte[SessionTokenSize];
            try
            {
                // A null token counts as length zero; shorter input leaves zero bytes at the end
                // of the buffer and longer input is cut at 32, but the length term below still
                // fails both cases.
                int provided = token == null ? 0 : token.Length;
                if (token != null)
                    System.Buffer.BlockCopy(token, 0, safe, 0, Math.Min(token.Length, safe.Length));

                lock (_lock)
                {
                    // Nonzero whenever the supplied length is not 32, for example 16 XOR 32 gives
                    // 48.
                    int diff = provided ^ SessionTokenSize;
                    if (!IsActiveLocked())
                        diff |= 1;

                    // With no usable stored token the buffer is still scanned, so this path does
                    // similar work; diff already has a bit set and the result is false.
                    if (_sessionToken == null || _sessionToken.Length != SessionTokenSize)
                    {
                        diff |= 1;
                        for (int i = 0; i < SessionTokenSize; i++)
                            diff |= safe[i];
                        return diff == 0;
                    }

                    // Accumulates differences over all 32 bytes without an early exit.
                    for (int i = 0; i < SessionTokenSize; i++)
                        diff |= _sessionToken[i] ^ safe[i];
                    return diff == 0;
                }
            }
            finally
            {
                // Wipes the copy of the caller's token on every exit path.
                Array.Clear(safe, 0, safe.Length);
            }
        }

        public bool UpdatePermissions(RemotePermissions permissions)
        {
            lock (_lock)
            {
                // Example: with a ceiling of View | Control | Chat, changing to View succeeds,
                // going back to View | Control succeeds, and adding FileTransfer fails; None is
                // refused because IsKnownPermissionSet is called without allowNone.
                if (!IsActiveLocked() || !IsKnownPermissionSet(permissions) ||
                    (permissions & ~_permissionCeiling) != RemotePermissions.None)
                    return false;
                _permissions = permissions;
            }
            try { StateChanged?.Invoke(this, EventArgs.Empty); }
            catch { }
            return true;
        }

        // Grace-window resume is disabled: always returns false.
        public bool TryConsumeGraceResume(byte[] token, string adminDeviceId,
                                          out RemotePermissions permissions,
                                          out TimeSpan remaining,
                                          out string adminLabel)
        {
            permissions = RemotePermissions.None;
            remaining = TimeSpan.Zero;
            adminLabel = null;
            return false;
        }

        // Immediately terminate the active session and any pending request.
        // Optional `reason` logged for observability. Idempotent.
        public void End(string reason) { End(reason, false); }

        public void End(string reason, bool allowGraceResume)
        {
            lock (_lock)
            {
                // Also counts a session whose expiry has passed but whose fields are still set, so
                // the expiry timer's call still wipes the token and counters.
                bool wasActive = IsActiveLocked() || _expiresAtUtc != DateTime.MinValue;
                // Nothing started and nothing queued: returns without raising StateChanged.
                if (!wasActive && _pending == null)
                    return;
                _expiresAtUtc = DateTime.MinValue;
                _startedAtUtc = DateTime.MinValue;
                DisposeTimer(ref _expiryTimer);
                // Always drop any queued pending request and its 60s timer.
                DisposeTimer(ref _pendingTimeoutTimer);
                ClearTokenLocked(ref _sessionToken);
                ClearTokenLocked(ref _sessionId);
                Array.Clear(_outboundSequenceByChannel, 0,
                    _outboundSequenceByChannel.Length);
                Array.Clear(_highestInboundSequenceByChannel, 0,
                    _highestInboundSequenceByChannel.Length);
                Array.Clear(_inboundReplayBitmapByChannel, 0,
                    _inboundReplayBitmapByChannel.Length);
                _permissions = RemotePermissions.None;
                _permissionCeiling = RemotePermissions.None;
                _pending = null;
                _adminLabel = null;
                _adminDeviceId   = null;
                try
                {
                    // Only an ended session is logged; clearing only a pending request is not.
                    if (wasActive)
                        EventLogger.Instance.Info("RemoteSupport", "Session ended: " + (reason ?? ""));
                }
                catch { }
            }

            // Raised after the lock is released, for both a session end and a cleared pending
            // request.
            try { StateChanged?.Invoke(this, EventArgs.Empty); }
            catch { }
        }

        /// <summary>
        /// Caller must hold _lock; reads the clock, so a session turns inactive at its expiry time
        /// without any call.
        /// </summary>
        private bool IsActiveLocked() =>
            _expiresAtUtc != DateTime.MinValue && DateTime.UtcNow < _expiresAtUtc;

        private static bool IsBoundedText(string value, int maxBytes, bool identifier)
        {
            // UTF-8 never needs fewer bytes than the string has UTF-16 chars, so a string longer
            // than maxBytes chars can be rejected before counting bytes.
            if (string.IsNullOrWhiteSpace(value) || value.Length > maxBytes)
                return false;
            // Identifiers may not start or end with whitespace.
            if (identifier && !string.Equals(value, value.Trim(), StringComparison.Ordinal))
                return false;
            try
            {
                // Example: a 128-char ASCII label is 128 bytes and passes, while 64 chars that
                // each take 3 UTF-8 bytes give 192 bytes and fail the 128 limit; any exception
                // from the count also fails.
                if (Encoding.UTF8.GetByteCount(value) > maxBytes)
                    return false;
            }
            catch { return false; }
            foreach (char c in value)
            {
                // Any control character, such as a newline or tab, makes the text invalid.
                if (char.IsControl(c))
                    return false;
            }
            return true;
        }

        private static bool PendingRequestsEqual(
            PendingSessionRequest current,
            PendingSessionRequest candidate)
        {
            // Both sides must be valid requests. The fingerprint is compared ignoring case, while
            // every other string is compared ordinally and every other field must match exactly.
            return IsValidPendingRequest(current) &&
                   IsValidPendingRequest(candidate) &&
                   current.CorrelationId == candidate.CorrelationId &&
                   current.ReceivedAtUtc == candidate.ReceivedAtUtc &&
                   current.RequestedDuration == candidate.RequestedDuration &&
                   current.RequestedPermissions == candidate.RequestedPermissions &&
                   string.Equals(current.AdminDeviceId, candidate.AdminDeviceId,
                       StringComparison.Ordinal) &&
                   string.Equals(current.AdminLabel, candidate.AdminLabel,
                       StringComparison.Ordinal) &&
                   string.Equals(current.AdminDeviceName, candidate.AdminDeviceName,
                       StringComparison.Ordinal) &&
                   string.Equals(current.AdminFingerprint, candidate.AdminFingerprint,
                       StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(current.AdminConnectionId, candidate.AdminConnectionId,
                       StringComparison.Ordinal) &&
                   current.IsManagementIdentityEnrolled ==
                       candidate.IsManagementIdentityEnrolled &&
                   current.IsFleetManagementEnabled ==
                       candidate.IsFleetManagementEnabled;
        }

        /// <summary>
        /// Field-by-field copy; null in gives null out, which PendingRequest relies on when nothing
        /// is queued.
        /// </summary>
        private static PendingSessionRequest CloneRequest(PendingSessionRequest request)
        {
            if (request == null)
                return null;
            return new PendingSessionRequest
            {
                AdminDeviceId = request.AdminDeviceId,
                AdminLabel = request.AdminLabel,
                AdminDeviceName = request.AdminDeviceName,
                AdminFingerprint = request.AdminFingerprint,
                AdminConnectionId = request.AdminConnectionId,
                IsManagementIdentityEnrolled = request.IsManagementIdentityEnrolled,
                IsFleetManagementEnabled = request.IsFleetManagementEnabled,
                RequestedPermissions = request.RequestedPermissions,
                RequestedDuration = request.RequestedDuration,
                ReceivedAtUtc = request.ReceivedAtUtc,
                CorrelationId = request.CorrelationId
            };
        }

        // HMAC-SHA256 one-way correlator keyed by the session token, so the
        // session id does not reveal the token.
        private static byte[] DeriveSessionId(byte[] token)
        {
            // Throws instead of returning an id for a missing, wrong-length or all-zero token.
            if (token == null || token.Length != SessionTokenSize || IsAllZero(token))
                throw new System.Security.Cryptography.CryptographicException(
                    "Invalid remote-session token.");
            // HMAC-SHA256 output is 32 bytes, which matches SessionIdSize as checked by the
            // inbound and outbound methods.
            using (var mac = new System.Security.Cryptography.HMACSHA256
                (token))
                return mac.ComputeHash(SessionIdDomain);
        }

        // All-zero tokens are rejected — refuse to start a session keyed by
        // them.
        private static bool IsAllZero(byte[] value)
        {
            // Null or empty counts as all zero, so such input is also rejected as a token.
            if (value == null || value.Length == 0)
                return true;
            int diff = 0;
            // ORs every byte with no early exit, so the time taken does not depend on the data.
            for (int i = 0; i < value.Length; i++)
                diff |= value[i];
            return diff == 0;
        }

        private static void DisposeTimer(ref Timer timer)
        {
            // Timer.Dispose without a wait handle does not wait for a callback already running,
            // which is why AutoDenyPending and End recheck state under the lock; exceptions from
            // Dispose are ignored.
            try { timer?.Dispose(); } catch { }
            timer = null;
        }

        private static void ClearTokenLocked(ref byte[] token)
        {
            // Zeroes the bytes before dropping the reference; callers here hold _lock.
            if (token != null)
            {
                Array.Clear(token, 0, token.Length);
                token = null;
            }
        }
    }
}
