/*
 * Keeps this device registered with a fleet rendezvous HTTP service and exchanges small packets
 * with other devices through it: a background loop re-announces the device's identity on a timer,
 * a second loop polls an inbox, and public calls cover lookup, send, snapshot and withdraw. Every
 * request is a hand-built JSON object that LicenseClient.SealEnvelope turns, with the fleet shared
 * secret, into an octet-stream POST body. Every reply is read under a size cap and opened by
 * LicenseClient.OpenEnvelope; all but the snapshot reply are then scanned with small key-based
 * readers rather than a JSON parser. Start creates a binding id, resets the inbox cursor and
 * launches both loops on one CancellationTokenSource. Stop and WithdrawAndStopAsync detach that
 * state under a lock, cancel it, and dispose the source only after both loops have ended. Inbox
 * packets reach callers through PacketReceived, raised on the poll loop's thread-pool thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Logging;

namespace Quarivio.Core.Fleet
{
    /// <summary>
    /// One HttpClient, built in the constructor, serves every request and is released in Dispose.
    /// Of the public entry points, only Start checks the disposed flag.
    /// </summary>
    public sealed class RendezvousService : IDisposable
    {
        /// <summary>
        /// 16 * 1024 = 16384 bytes. SendAsync refuses larger outgoing payloads, and DrainInboxAsync
        /// skips decoded inbox payloads above this size.
        /// </summary>
        private const int MaxPayloadBytes = 16 * 1024;
        /// <summary>
        /// 512 * 1024 = 524288 bytes. This is the cap handed to ReadBoundedBodyAsync for every
        /// reply body.
        /// </summary>
        private const int MaxResponseBytes = 512 * 1024;
        /// <summary>
        /// Caps how many message objects OpenInbox extracts from one reply. DrainInboxAsync also
        /// uses it to decide whether next_seq can be trusted, because a reply that hits the cap may
        /// have had more messages that were never parsed.
        /// </summary>
        private const int MaxInboxMessages = 128;
        /// <summary>
        /// Used only after a successful announce. After a failure AnnounceLoop retries sooner:
        /// after 3 s until the first success, after 5 s once one has succeeded.
        /// </summary>
        private static readonly TimeSpan AnnounceInterval       = TimeSpan.FromSeconds(25);
        /// <summary>
        /// PollLoop reads the interval after each drain. A change made through SetActiveSession
        /// therefore takes effect from the next delay, not the one already running.
        /// </summary>
        private static readonly TimeSpan NormalPollInterval     = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan ActivePollInterval     = TimeSpan.FromMilliseconds(200);
        /// <summary>
        /// Written from any caller thread through SetActiveSession and read on the poll loop's
        /// thread. Volatile keeps the poll loop from using a stale cached value.
        /// </summary>
        private volatile bool _activeSession;
        private readonly FleetIdentity     _identity;
        private readonly HttpClient        _http;
        /// <summary>
        /// Guards _cts, both loop tasks, _bindingId and the _started transition as one unit, so
        /// Start and BeginStop never see a half-updated set.
        /// </summary>
        private readonly object            _lifecycleLock = new object();
        /// <summary>
        /// Survives across starts; Start resets it instead of replacing it. Only DrainInboxAsync
        /// reads or advances it.
        /// </summary>
        private readonly RendezvousInboxCursor _inboxCursor =
            new RendezvousInboxCursor();
        /// <summary>
        /// Null while stopped. BeginStop hands the old source to a StopState, so it is disposed
        /// only after its loops have ended.
        /// </summary>
        private CancellationTokenSource    _cts;
        private Task                       _announceLoop;
        private Task                       _pollLoop;
        /// <summary>
        /// A 32-hex-digit GUID ("N" format) sent as binding_id in every request. BeginStop copies
        /// it but does not clear it, so WithdrawAsync after a Stop still targets the last binding.
        /// </summary>
        private string                     _bindingId;
        /// <summary>
        /// Kept as an int so Volatile.Read/Write can be used. 1 means the loops have been launched
        /// and not yet stopped.
        /// </summary>
        private int                        _started;
        /// <summary>
        /// 0 or 1, flipped once by Interlocked.Exchange in Dispose. That makes a second Dispose a
        /// no-op.
        /// </summary>
        private int                        _disposed;

        /// <summary>
        /// Only the poll rate changes here. Announces keep their own schedule whatever this flag
        /// says.
        /// </summary>
        public void SetActiveSession(bool active) { _activeSession = active; }

        /// <summary>
        /// Evaluated per poll: 200 ms while a session is active, 2 s otherwise.
        /// </summary>
        private TimeSpan CurrentPollInterval => _activeSession ? ActivePollInterval
                                                               : NormalPollInterval;

        /// <summary>
        /// Raised once per accepted inbox packet, in the order DrainInboxAsync returns them, on a
        /// thread-pool thread. A handler that needs the UI thread must marshal the call itself.
        /// </summary>
        public event EventHandler<RendezvousPacket> PacketReceived;

        /// <summary>
        /// True from the moment Start sets the flag under the lock until BeginStop clears it. It
        /// can become true before either loop has run.
        /// </summary>
        public bool IsRunning => Volatile.Read(ref _started) == 1;

        /// <summary>
        /// Overwritten on every AnnounceAsync exit path, whether the background loop or a direct
        /// caller made the call. It therefore describes whichever announce finished last.
        /// </summary>
        public string LastAnnounceStatus { get; private set; } = "(not yet attempted)";

        /// <summary>
        /// A null identity is rejected at once. Each HTTP call is limited by the 12-second client
        /// timeout, and that limit also applies when the caller's token is never cancelled.
        /// </summary>
        public RendezvousService(FleetIdentity identity)
        {
            _identity = identity ?? throw new ArgumentNullException(nameof(identity));
            _http     = new HttpClient(CreateHttpHandler())
            {
                Timeout = TimeSpan.FromSeconds(12)
            };
            // Every request carries a fixed product token as its User-Agent header.
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("Quarivio-Rendezvous/1.0");
        }

        /// <summary>
        /// Static and internal, so each call returns a fresh handler with these settings rather
        /// than a shared one.
        /// </summary>
        internal static HttpClientHandler CreateHttpHandler()
        {
            // MaxResponseHeadersLength is measured in kilobytes, so 16 caps response headers at 16
            // KB. With redirects off, any 3xx reply reaches the callers as a non-success status
            // and is treated as a failure.
            return new HttpClientHandler
            {
                // HttpClient's default HttpClientHandler.AllowAutoRedirect is true
                // and forwards request headers with the request body to any URI
                // named by Location. The only endpoints are absolute constants, so
                // same-origin following is not needed and would allow an attacker
                // who controls a compromised service/CDN response to redirect a
                // sealed envelope. Fail closed: a service/CDN response is used
                // only at its configured URL, with or without a body. Keep cookies
                // off and bound hostile response headers instead of accepting the
                // runtime defaults implicitly.
                AllowAutoRedirect = false,
                UseCookies = false,
                CheckCertificateRevocationList = true,
                MaxResponseHeadersLength = 16
            };
        }

        // -----------------------------------------------------------------
        // Lifecycle
        // -----------------------------------------------------------------
        public void Start()
        {
            // The token is copied inside the lock so both lambdas keep the token of this start. A
            // later Stop/Start pair replaces _cts, but these loops still see their own source
            // being cancelled.
            CancellationToken token;
            lock (_lifecycleLock)
            {
                // Start after Dispose throws; Stop, WithdrawAsync and the request methods do not
                // make this check.
                if (Volatile.Read(ref _disposed) == 1)
                    throw new ObjectDisposedException(nameof(RendezvousService));
                // A second Start while running is a no-op. The loops keep going with the existing
                // binding id and cursor.
                if (Volatile.Read(ref _started) == 1)
                    return;

                // Each start gets a new binding id. This replaces any id that GetOrCreateBindingId
                // created lazily while the service was stopped.
                _bindingId = Guid.NewGuid().ToString("N");
                // Clearing the cursor here means a restarted poll loop does not resume from the
                // sequence floor of a previous run.
                _inboxCursor.Reset();
                _cts = new CancellationTokenSource();
                token = _cts.Token;
                // The flag is set before the tasks exist. A Stop that runs right after Start
                // returns therefore always finds both tasks in the fields.
                Volatile.Write(ref _started, 1);
                // Run the background loops on the threadpool. We deliberately do
                // NOT capture the SynchronizationContext here, otherwise an
                // await in AnnounceLoop would resume on the UI thread and freeze
                // the app during announce POSTs.
                _announceLoop = Task.Run(() => AnnounceLoop(token));
                // Both loops share one token, so a single Cancel in BeginStop ends them both.
                _pollLoop     = Task.Run(() => PollLoop(token));
            }
            // Logged outside the lock. A logger failure is swallowed so it cannot undo a start
            // that has already succeeded.
            try { EventLogger.Instance.Info("Rendezvous",
                "Started for support id " + (_identity?.ConnectionId ?? "?")); }
            catch { }
        }

        /// <summary>
        /// Cancels and returns without waiting for the loops, and never contacts the service, so
        /// the binding stays registered there. Disposal of the token source is deferred until the
        /// loops have left their awaits.
        /// </summary>
        public void Stop()
        {
            DisposeCancellationWhenComplete(BeginStop());
        }

        /// <summary>
        /// Leaves the loops running. If no binding id exists yet, one is created and then
        /// withdrawn, and a running announce loop will announce that same id again on its next
        /// pass.
        /// </summary>
        public async Task<bool> WithdrawAsync(CancellationToken ct = default)
        {
            string bindingId = GetOrCreateBindingId();
            return await WithdrawBindingAsync(bindingId, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Stopping and awaiting the loops before withdrawing keeps a late announce from
        /// re-registering the binding after the withdraw. If no binding id was ever created,
        /// WithdrawBindingAsync returns true without sending a request.
        /// </summary>
        public async Task<bool> WithdrawAndStopAsync(CancellationToken ct = default)
        {
            StopState state = BeginStop();
            await AwaitStoppedAsync(state).ConfigureAwait(false);

            try
            {
                return await WithdrawBindingAsync(state.BindingId, ct)
                    .ConfigureAwait(false);
            }
            finally
            {
                // The detached token source is disposed here rather than through
                // DisposeCancellationWhenComplete, because the loops are already known to have
                // finished.
                try { state.Cancellation?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Interlocked.Exchange lets only the first caller proceed. Stop cancels the loops but does
        /// not wait for them before the HttpClient is disposed.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
                return;
            Stop();
            try { _http?.Dispose(); } catch { }
        }

        /// <summary>
        /// Swaps the lifecycle fields out under the lock, so a concurrent Start builds fresh ones
        /// instead of reusing cancelled state. If nothing was running, the returned state holds
        /// nulls except for any binding id.
        /// </summary>
        private StopState BeginStop()
        {
            var state = new StopState();
            lock (_lifecycleLock)
            {
                state.Cancellation = _cts;
                state.AnnounceLoop = _announceLoop;
                state.PollLoop = _pollLoop;
                state.BindingId = _bindingId;
                _cts = null;
                _announceLoop = null;
                _pollLoop = null;
                Volatile.Write(ref _started, 0);
            }
            // Cancelling outside the lock keeps token callbacks from running while _lifecycleLock
            // is held. Exceptions thrown by callbacks are ignored.
            try { state.Cancellation?.Cancel(); } catch { }
            return state;
        }

        /// <summary>
        /// Waits for whichever loops exist and swallows every exception from them, including
        /// cancellation. A null state or one with no loops returns immediately.
        /// </summary>
        private static async Task AwaitStoppedAsync(StopState state)
        {
            if (state == null)
                return;
            var loops = new List<Task>(2);
            if (state.AnnounceLoop != null)
                loops.Add(state.AnnounceLoop);
            if (state.PollLoop != null)
                loops.Add(state.PollLoop);
            if (loops.Count == 0)
                return;
            try
            {
                await Task.WhenAll(loops).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch { }
        }

        /// <summary>
        /// Fire-and-forget: a pool task waits for both loops and then disposes the source.
        /// Disposing it earlier could break a loop still awaiting Task.Delay on its token.
        /// </summary>
        private static void DisposeCancellationWhenComplete(StopState state)
        {
            if (state?.Cancellation == null)
                return;
            Task.Run(async () =>
            {
                await AwaitStoppedAsync(state).ConfigureAwait(false);
                try { state.Cancellation.Dispose(); } catch { }
            });
        }

        /// <summary>
        /// Lazily creates the id under the lock, so announce, inbox, send and withdraw requests
        /// made between starts all carry the same binding id.
        /// </summary>
        private string GetOrCreateBindingId()
        {
            lock (_lifecycleLock)
            {
                if (string.IsNullOrEmpty(_bindingId))
                    _bindingId = Guid.NewGuid().ToString("N");
                return _bindingId;
            }
        }

        /// <summary>
        /// Runs until the token is cancelled. For example, a run of fail, fail, success, fail waits
        /// 3 s, 3 s, 25 s, then 5 s.
        /// </summary>
        private async Task AnnounceLoop(CancellationToken ct)
        {
            bool firstSuccess = false;
            while (!ct.IsCancellationRequested)
            {
                bool ok = false;
                // Exceptions from AnnounceAsync are logged and counted as a failed attempt. This
                // includes a failure in SealRequest, which runs outside AnnounceAsync's own try.
                try { ok = await AnnounceAsync(ct).ConfigureAwait(false); }
                catch (Exception ex) {
                    try { EventLogger.Instance.Warning("Rendezvous",
                                                       "announce error: " + ex.Message); }
                    catch { }
                }

                // The 3 s versus 5 s choice depends on whether any earlier pass succeeded;
                // firstSuccess is set only after this choice, so the current pass does not count
                // yet.
                TimeSpan wait = ok
                    ? AnnounceInterval
                    : (firstSuccess
                        ? TimeSpan.FromSeconds(5)
                        : TimeSpan.FromSeconds(3));

                if (ok) firstSuccess = true;

                // Task.Delay throws when the token is cancelled. Any exception here ends the loop,
                // so cancellation takes effect during the wait rather than after it.
                try { await Task.Delay(wait, ct).ConfigureAwait(false); }
                catch { break; }
            }
        }

        /// <summary>
        /// Retry Lookup until it returns a peer card or the attempts run out.
        /// Callers should treat a null return as "not yet on the network,
        /// try again later".
        /// </summary>
        public async Task<RendezvousPeerInfo> LookupWithRetryAsync(
                string supportId,
                int attempts,
                TimeSpan delayBetween,
                CancellationToken ct = default)
        {
            // Returns null for an empty id without making a request; other malformed ids are left
            // for LookupAsync to reject.
            if (string.IsNullOrEmpty(supportId)) return null;
            // A count of zero or less still makes one attempt.
            for (int i = 0; i < Math.Max(1, attempts); i++)
            {
                // Cancellation before an attempt ends the retries with null rather than throwing.
                if (ct.IsCancellationRequested) return null;
                try
                {
                    var info = await LookupAsync(supportId, ct).ConfigureAwait(false);
                    if (info != null) return info;
                }
                catch { /* treat a single-failure as a miss; we keep trying */ }

                // With attempts = 3, the method waits after the first and second tries but not
                // after the third. With attempts = 0 it makes one try and no wait, because 1 < 0
                // is false.
                if (i + 1 < attempts)
                {
                    // A cancelled delay returns null instead of propagating the cancellation.
                    try { await Task.Delay(delayBetween, ct).ConfigureAwait(false); }
                    catch { return null; }
                }
            }
            return null;
        }

        /// <summary>
        /// Each pass drains the inbox, raises the events, and only then waits. A slow
        /// PacketReceived handler therefore delays the next poll by its own run time.
        /// </summary>
        private async Task PollLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var messages = await DrainInboxAsync(ct).ConfigureAwait(false);
                    // A null list means this pass delivered nothing: a missing identity or service
                    // URL, an HTTP failure, an unopenable reply, or a rejected reply or epoch.
                    if (messages != null)
                    {
                        foreach (var packet in messages)
                        {
                            // An exception from a subscriber is ignored. As with any multicast
                            // delegate invocation, though, it skips the later subscribers for that
                            // packet.
                            try { PacketReceived?.Invoke(this, packet); }
                            catch { }
                        }
                    }
                }
                catch (Exception ex) {
                    try { EventLogger.Instance.Warning("Rendezvous",
                                                       "poll error: " + ex.Message); }
                    catch { }
                }

                // Any exception from the delay, including cancellation, ends the loop.
                try { await Task.Delay(CurrentPollInterval, ct).ConfigureAwait(false); }
                catch { break; }
            }
        }

        // -----------------------------------------------------------------
        // Public API
        // -----------------------------------------------------------------
        public async Task<bool> AnnounceAsync(CancellationToken ct = default)
        {
            // Preconditions run in this order: service URL, license key, identity fields, then the
            // device token. Each failure records a status and returns false before any request is
            // built.
            string baseUrl = LicenseConfig.GetActiveFleetServiceUrl();
            if (string.IsNullOrEmpty(baseUrl))
            {
                LastAnnounceStatus = "skipped (fleet service is not configured)";
                try { EventLogger.Instance.Warning("Rendezvous", LastAnnounceStatus); }
                catch { }
                return false;
            }

            string key = QuarivioSettings.Current?.LicenseKey ?? string.Empty;
            if (string.IsNullOrEmpty(key))
            {
                LastAnnounceStatus = "skipped (no license key yet)";
                try { EventLogger.Instance.Warning("Rendezvous",
                                                  "announce skipped: no license key yet"); }
                catch { }
                return false;
            }

            if (_identity == null
                || string.IsNullOrEmpty(_identity.ConnectionId)
                || string.IsNullOrEmpty(_identity.DeviceId))
            {
                LastAnnounceStatus = "skipped (identity not ready)";
                try { EventLogger.Instance.Warning("Rendezvous",
                                                  "announce skipped: fleet identity not ready"); }
                catch { }
                return false;
            }

            string sessionToken;
            try
            {
                // The token is fetched before the request is built. If it throws, only the
                // exception type name is logged.
                sessionToken = LicenseClient.RequireCurrentDeviceToken();
            }
            catch (Exception ex)
            {
                LastAnnounceStatus = "skipped (device credential unavailable)";
                try
                {
                    EventLogger.Instance.Warning(
                        "Rendezvous",
                        "announce credential unavailable: " + ex.GetType().Name);
                }
                catch { }
                return false;
            }

            // Protocol version 2. A missing device name falls back to the machine name, and absent
            // key blobs are sent as empty strings. The nonce is base64 of the 16 bytes of a new
            // GUID, 24 characters, and ts is Unix seconds.
            var req = new AnnounceRequest
            {
                v                   = 2,
                support_id          = _identity.ConnectionId,
                device_id           = _identity.DeviceId,
                device_name         = _identity.DeviceName
                                       ?? Environment.MachineName ?? string.Empty,
                fingerprint         = _identity.Fingerprint ?? string.Empty,
                static_public_b64   = _identity.StaticPublicBlob == null ? string.Empty
                            : Convert.ToBase64String(_identity.StaticPublicBlob),
                static_public_spki_b64 = _identity.StaticPublicSpki == null
                    ? string.Empty
                    : Convert.ToBase64String(_identity.StaticPublicSpki),
                license_key         = key,
                token               = sessionToken,
                binding_id          = GetOrCreateBindingId(),
                nonce               = Convert.ToBase64String(Guid.NewGuid().ToByteArray()),
                ts                  = UnixNow()
            };
            // Sealing happens before the try below, so an exception from SealEnvelope reaches the
            // caller instead of being turned into a false return.
            byte[] body = SealRequest(req);

            try
            {
                using (var content = new ByteArrayContent(body))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    using (var resp = await _http.PostAsync(
                        baseUrl + "/v1/peers/announce",
                        content,
                        ct).ConfigureAwait(false))
                    {
                        // Any status outside 200–299 fails the announce, including the 3xx replies
                        // the handler refuses to follow.
                        if (!resp.IsSuccessStatusCode)
                        {
                            LastAnnounceStatus = "HTTP " + ((int)resp.StatusCode)
                                                 + " from " + baseUrl + "/v1/peers/announce";
                            try { EventLogger.Instance.Warning("Rendezvous",
                                "announce failed: " + LastAnnounceStatus); }
                            catch { }
                            return false;
                        }
                        byte[] raw = await ReadBoundedBodyAsync(
                            resp.Content, MaxResponseBytes, ct).ConfigureAwait(false);
                        // OpenAck returns null when the envelope cannot be opened or opens to
                        // empty text. That case is reported separately from a server-side
                        // rejection.
                        var ack = OpenAck(raw);
                        if (ack == null)
                        {
                            LastAnnounceStatus = "bad envelope reply";
                            try { EventLogger.Instance.Warning("Rendezvous",
                                               "announce reply could not be opened"); }
                            catch { }
                            return false;
                        }
                        // A reply whose ok key is missing or not exactly the literal true counts
                        // as a rejection, with an empty reason.
                        if (!ack.ok)
                        {
                            LastAnnounceStatus = "server rejected: " + (ack.reason ?? "(no reason)");
                            try { EventLogger.Instance.Warning("Rendezvous",
                                "announce rejected: " + ack.reason); }
                            catch { }
                            return false;
                        }
                        LastAnnounceStatus = "OK (support id " + req.support_id + ")";
                        try { EventLogger.Instance.Info("Rendezvous",
                                             "announce OK as " + req.support_id); }
                        catch { }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // A timeout, a cancellation or an oversized body all end here and return false.
                // The status keeps the exception type and message.
                LastAnnounceStatus = "exception: " + ex.GetType().Name + " " + ex.Message;
                try { EventLogger.Instance.Warning("Rendezvous",
                                                   "announce exception: " + ex.Message); }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Diagnostic call that always returns a string, either the opened reply text or a short
        /// error description. CreateAuthRequest and sealing sit inside the try, so an identity that
        /// is not ready also comes back as text.
        /// </summary>
        public async Task<string> SnapshotAsync(CancellationToken ct = default)
        {
            string baseUrl = LicenseConfig.GetActiveFleetServiceUrl();
            if (string.IsNullOrEmpty(baseUrl)) return "snapshot unavailable (fleet service is not configured)";
            try
            {
                // Empty target id and after_seq 0: this request names no peer and no inbox
                // position.
                byte[] body = SealRequest(CreateAuthRequest(string.Empty, 0));
                using (var content = new ByteArrayContent(body))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    using (var resp = await _http.PostAsync(
                        baseUrl + "/v1/peers/snapshot",
                        content,
                        ct).ConfigureAwait(false))
                    {
                        if (!resp.IsSuccessStatusCode) return "snapshot HTTP " + ((int)resp.StatusCode);
                        byte[] raw = await ReadBoundedBodyAsync(
                            resp.Content, MaxResponseBytes, ct).ConfigureAwait(false);
                        // The opened text is returned unparsed, exactly as the service sent it.
                        var opened = LicenseClient.OpenEnvelope(
                            raw, LicenseConfig.GetActiveFleetSharedSecret());
                        string s = opened ?? string.Empty;
                        if (string.IsNullOrEmpty(s)) return "snapshot bad envelope";
                        return s;
                    }
                }
            }
            catch (Exception ex) { return "snapshot ex: " + ex.Message; }
        }

        /// <summary>
        /// Unlike LookupWithRetryAsync, exceptions propagate here: CreateAuthRequest when the
        /// identity is not ready, network and timeout errors, and an oversized reply.
        /// </summary>
        public async Task<RendezvousPeerInfo> LookupAsync(string supportId,
                                                          CancellationToken ct = default)
        {
            string normalized = FleetIdentity.NormalizeConnectionId(supportId);
            // Only ids of exactly 9 characters after normalization are looked up; anything else
            // returns null without a request.
            if (string.IsNullOrEmpty(normalized) || normalized.Length != 9) return null;

            string baseUrl = LicenseConfig.GetActiveFleetServiceUrl();
            if (string.IsNullOrEmpty(baseUrl)) return null;

            byte[] body = SealRequest(CreateAuthRequest(normalized, 0));

            using (var content = new ByteArrayContent(body))
            {
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                using (var resp = await _http.PostAsync(
                    baseUrl + "/v1/peers/" + Uri.EscapeDataString(normalized) + "/lookup",
                    content,
                    ct).ConfigureAwait(false))
                {
                    // A non-success status and a not-found reply both yield null, so callers
                    // cannot tell them apart.
                    if (!resp.IsSuccessStatusCode) return null;
                    byte[] raw = await ReadBoundedBodyAsync(
                        resp.Content, MaxResponseBytes, ct).ConfigureAwait(false);
                    LookupResponse result = OpenLookup(raw);
                    // found must be the literal true, so a reply without that key counts as not
                    // found.
                    if (result == null || !result.found) return null;
                    byte[] blob = null;
                    // Malformed base64 leaves the key bytes null rather than failing the whole
                    // lookup; the same holds for the SPKI field below.
                    try { blob = string.IsNullOrEmpty(result.static_public_b64)
                                     ? null
                                     : Convert.FromBase64String(result.static_public_b64); }
                    catch { }
                    byte[] spki = null;
                    try
                    {
                        spki = string.IsNullOrEmpty(result.static_public_spki_b64)
                            ? null
                            : Convert.FromBase64String(result.static_public_spki_b64);
                    }
                    catch { }
                    return new RendezvousPeerInfo
                    {
                        SupportId        = result.support_id,
                        DeviceId         = result.device_id,
                        DeviceName       = result.device_name,
                        Fingerprint      = result.fingerprint,
                        StaticPublicBlob = blob,
                        StaticPublicSpki = spki,
                        AnnouncedAtUtc   = FromUnix(result.announced_unix)
                    };
                }
            }
        }

        /// <summary>
        /// Returns false without a request for a bad target id, an empty or null payload, or one
        /// over 16384 bytes; 16384 bytes is accepted and 16385 is not. Identity and network
        /// exceptions propagate.
        /// </summary>
        public async Task<bool> SendAsync(string toSupportId, byte[] payload,
                                          CancellationToken ct = default)
        {
            string to = FleetIdentity.NormalizeConnectionId(toSupportId);
            if (string.IsNullOrEmpty(to) || to.Length != 9
                || payload == null || payload.Length == 0) return false;
            if (payload.Length > MaxPayloadBytes)            return false;

            string baseUrl = LicenseConfig.GetActiveFleetServiceUrl();
            if (string.IsNullOrEmpty(baseUrl)) return false;

            // Borrows caller, device, token, binding, nonce and ts from a normal auth request.
            // after_seq is 0 and cursor_epoch stays empty for sends.
            var auth = CreateAuthRequest(to, 0);
            // The caller and target ids go out twice, as caller/target and as from/to, and the
            // SendRequest overload writes both pairs.
            byte[] body = SealRequest(new SendRequest
            {
                v                 = auth.v,
                license_key       = auth.license_key,
                device_id         = auth.device_id,
                token             = auth.token,
                caller_support_id = auth.caller_support_id,
                target_support_id = to,
                binding_id        = auth.binding_id,
                cursor_epoch      = auth.cursor_epoch,
                from_support_id   = auth.caller_support_id,
                to_support_id     = to,
                payload_b64       = Convert.ToBase64String(payload),
                nonce             = auth.nonce,
                ts                = auth.ts
            });

            using (var content = new ByteArrayContent(body))
            {
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                using (var resp = await _http.PostAsync(
                    baseUrl + "/v1/peers/send",
                    content,
                    ct).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return false;
                    byte[] raw = await ReadBoundedBodyAsync(
                        resp.Content, MaxResponseBytes, ct).ConfigureAwait(false);
                    Ack ack = OpenAck(raw);
                    // True only for an opened reply whose ok is the literal true. Ack.seq is not
                    // consulted.
                    return ack != null && ack.ok;
                }
            }
        }

        /// <summary>
        /// An empty binding id counts as already withdrawn and returns true. Every failure,
        /// including identity, network or cancellation errors, is logged and returned as false
        /// rather than thrown.
        /// </summary>
        private async Task<bool> WithdrawBindingAsync(string bindingId, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(bindingId))
                return true;
            try
            {
                string callerSupportId = _identity?.ConnectionId ?? string.Empty;
                // The caller's own support id is sent as the target, so the request names this
                // device.
                var request = CreateAuthRequest(callerSupportId, 0);
                // Overrides the binding id that CreateAuthRequest just filled in. The id captured
                // at stop time is used even if a later Start has already replaced _bindingId.
                request.binding_id = bindingId;
                string baseUrl = LicenseConfig.GetActiveFleetServiceUrl();
                if (string.IsNullOrEmpty(baseUrl))
                    return false;
                byte[] body = SealRequest(request);
                using (var content = new ByteArrayContent(body))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    using (var resp = await _http.PostAsync(
                        baseUrl + "/v1/peers/withdraw",
                        content,
                        ct).ConfigureAwait(false))
                    {
                        if (!resp.IsSuccessStatusCode)
                            return false;
                        byte[] raw = await ReadBoundedBodyAsync(
                            resp.Content, MaxResponseBytes, ct).ConfigureAwait(false);
                        Ack ack = OpenAck(raw);
                        bool accepted = ack != null && ack.ok;
                        if (!accepted)
                        {
                            try
                            {
                                EventLogger.Instance.Warning(
                                    "Rendezvous",
                                    "withdraw rejected: " + (ack?.reason ?? "bad reply"));
                            }
                            catch { }
                        }
                        return accepted;
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    EventLogger.Instance.Warning(
                        "Rendezvous",
                        "withdraw best-effort failed: " + ex.GetType().Name);
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// One poll: capture the cursor, request messages after its sequence with its epoch, open
        /// the reply, have the cursor accept the reply's epoch, keep only new sequences, then
        /// commit the new floor. Returning null before Commit leaves the cursor where it was.
        /// </summary>
        private async Task<List<RendezvousPacket>> DrainInboxAsync(CancellationToken ct)
        {
            string supportId = _identity?.ConnectionId ?? string.Empty;
            if (string.IsNullOrEmpty(supportId)) return null;
            string baseUrl = LicenseConfig.GetActiveFleetServiceUrl();
            if (string.IsNullOrEmpty(baseUrl)) return null;

            // The captured request pairs the sequence and epoch sent now, so the reply is checked
            // against what was actually asked rather than against cursor state that may have
            // changed since.
            RendezvousCursorRequest cursorRequest = _inboxCursor.Capture();
            // CreateAuthRequest clamps the sequence to at least 0 and leaves cursor_epoch empty;
            // the next line fills it in.
            var auth = CreateAuthRequest(supportId, cursorRequest.AfterSequence);
            auth.cursor_epoch = cursorRequest.Epoch;
            byte[] body = SealRequest(auth);

            string url = baseUrl + "/v1/peers/" + Uri.EscapeDataString(supportId) + "/inbox";
            using (var content = new ByteArrayContent(body))
            {
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                using (var resp = await _http.PostAsync(url, content, ct).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return null;
                    byte[] raw = await ReadBoundedBodyAsync(
                        resp.Content, MaxResponseBytes, ct).ConfigureAwait(false);
                    // A reply that cannot be opened yields null and leaves the cursor untouched,
                    // so the same range is requested again on the next poll.
                    InboxResponse result = OpenInbox(raw);
                    if (result == null)
                        return null;
                    if (!result.ok)
                    {
                        try
                        {
                            EventLogger.Instance.Warning(
                                "Rendezvous",
                                "inbox rejected: " + (result.reason ?? "(no reason)"));
                        }
                        catch { }
                        return null;
                    }
                    if (result.messages == null) return null;
                    RendezvousCursorResponse grant;
                    // When the cursor rejects the reply's epoch for this captured request, no
                    // messages are delivered and nothing is committed.
                    if (!_inboxCursor.TryBeginResponse(
                        result.cursor_epoch, cursorRequest, out grant))
                    {
                        try
                        {
                            EventLogger.Instance.Warning(
                                "Rendezvous", "inbox cursor epoch rejected");
                        }
                        catch { }
                        return null;
                    }
                    var list = new List<RendezvousPacket>(result.messages.Count);
                    // The floor starts at the granted replay floor and rises to each accepted
                    // sequence. For example, with floor 10 and seqs 11, 12 (bad base64), 13,
                    // packets 11 and 13 are delivered and the floor ends at 13.
                    long nextFloor = grant.ReplayFloor;
                    foreach (var m in result.messages)
                    {
                        if (!RendezvousInboxCursor.IsNewSequence(m.seq, nextFloor))
                            continue;
                        // The floor advances before the payload is checked, so an empty, malformed
                        // or oversized message is passed over for good rather than fetched again.
                        nextFloor = m.seq;
                        byte[] payload = null;
                        try
                        {
                            if (!string.IsNullOrEmpty(m.payload_b64))
                                payload = Convert.FromBase64String(m.payload_b64);
                        }
                        catch { /* ignore malformed payloads */ }
                        if (payload == null || payload.Length == 0)
                            continue;
                        if (payload.Length > MaxPayloadBytes)
                            continue;
                        list.Add(new RendezvousPacket
                        {
                            Seq           = m.seq,
                            FromSupportId = m.from_support_id,
                            Payload       = payload,
                            ReceivedAtUtc = DateTime.UtcNow
                        });
                    }
                    // next_seq is adopted only when it is ahead and the reply was not capped. With
                    // floor 13, next_seq 20 and 5 messages, the floor becomes 20; with 128
                    // messages it stays at the last accepted seq, so the rest are requested next
                    // time.
                    if (result.next_seq > nextFloor
                        && result.messages.Count < MaxInboxMessages) nextFloor = result.next_seq;
                    // Committing after the list is built means a failure earlier in this method
                    // leaves the cursor unchanged.
                    _inboxCursor.Commit(grant, nextFloor);
                    return list;
                }
            }
        }

        /// <summary>
        /// Content-Length can be absent or wrong, so bytes are counted as they arrive in addition
        /// to the header check. With max 524288 and 8192-byte reads, the read that pushes the total
        /// to 524289 or beyond throws instead of buffering further.
        /// </summary>
        internal static async Task<byte[]> ReadBoundedBodyAsync(
            HttpContent content, int maxBytes, CancellationToken ct)
        {
            if (content == null)
                throw new InvalidDataException("Rendezvous response is missing a body.");
            if (maxBytes <= 0)
                throw new ArgumentOutOfRangeException(nameof(maxBytes));

            long? declared = content.Headers.ContentLength;
            // A declared length over the cap is refused before any body bytes are read.
            if (declared.HasValue && (declared.Value < 0
                || declared.Value > (long)maxBytes))
                throw new InvalidDataException("Rendezvous response exceeds the permitted size.");

            var buffer = new byte[8192];
            using (var input = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var output = new MemoryStream(
                declared.HasValue ? (int)declared.Value : Math.Min(maxBytes, 8192)))
            {
                int total = 0;
                while (true)
                {
                    int read = await input.ReadAsync(buffer, 0, buffer.Length, ct)
                        .ConfigureAwait(false);
                    if (read == 0)
                        break;
                    total += read;
                    if (total > maxBytes)
                        throw new InvalidDataException(
                            "Rendezvous response exceeds the permitted size.");
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when the license key, device id or support id is blank,
        /// and RequireCurrentDeviceToken may throw as well. Each call produces a fresh nonce and
        /// timestamp.
        /// </summary>
        private AuthRequest CreateAuthRequest(string targetSupportId, long afterSequence)
        {
            string key = QuarivioSettings.Current?.LicenseKey ?? string.Empty;
            string deviceId = _identity?.DeviceId ?? string.Empty;
            string supportId = _identity?.ConnectionId ?? string.Empty;
            if (string.IsNullOrWhiteSpace(key)
                || string.IsNullOrWhiteSpace(deviceId)
                || string.IsNullOrWhiteSpace(supportId))
                throw new InvalidOperationException("Rendezvous identity is not ready.");
            return new AuthRequest
            {
                v                 = 2,
                license_key       = key,
                device_id         = deviceId,
                token             = LicenseClient.RequireCurrentDeviceToken(),
                caller_support_id = supportId,
                target_support_id = targetSupportId ?? string.Empty,
                after_seq         = Math.Max(0, afterSequence),
                binding_id        = GetOrCreateBindingId(),
                cursor_epoch      = string.Empty,
                nonce             = Convert.ToBase64String(Guid.NewGuid().ToByteArray()),
                ts                = UnixNow()
            };
        }

        // -----------------------------------------------------------------
        // Wire format helpers
        // -----------------------------------------------------------------
        private static long UnixNow()
             => (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        /// <summary>
        /// Turns a Unix-seconds value from a reply into a UTC DateTime. Zero gives the epoch
        /// itself.
        /// </summary>
        private static DateTime FromUnix(long s)
             => new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(s);

        /// <summary>
        /// Writes the fields in a fixed order: strings go through Q, numbers are appended bare. The
        /// JSON text and the active fleet shared secret then go to SealEnvelope, whose bytes become
        /// the POST body.
        /// </summary>
        private static byte[] SealRequest(AnnounceRequest r)
        {
            var sb = new StringBuilder();
            sb.Append('{');
            sb.Append("\"v\":").Append(r.v).Append(',');
            sb.Append("\"support_id\":").Append(Q(r.support_id)).Append(',');
            sb.Append("\"device_id\":").Append(Q(r.device_id)).Append(',');
            sb.Append("\"device_name\":").Append(Q(r.device_name)).Append(',');
            sb.Append("\"fingerprint\":").Append(Q(r.fingerprint)).Append(',');
            sb.Append("\"static_public_b64\":").Append(Q(r.static_public_b64)).Append(',');
            sb.Append("\"static_public_spki_b64\":").Append(Q(r.static_public_spki_b64)).Append(',');
            sb.Append("\"license_key\":").Append(Q(r.license_key)).Append(',');
            sb.Append("\"token\":").Append(Q(r.token)).Append(',');
            sb.Append("\"binding_id\":").Append(Q(r.binding_id)).Append(',');
            sb.Append("\"nonce\":").Append(Q(r.nonce)).Append(',');
            sb.Append("\"ts\":").Append(r.ts);
            sb.Append('}');
            return LicenseClient.SealEnvelope(
                sb.ToString(), LicenseConfig.GetActiveFleetSharedSecret());
        }

        /// <summary>
        /// Shared by inbox, lookup, snapshot and withdraw. It writes after_seq and cursor_epoch but
        /// none of the send-only fields.
        /// </summary>
        private static byte[] SealRequest(AuthRequest r)
        {
            var sb = new StringBuilder();
            sb.Append('{');
            sb.Append("\"v\":").Append(r.v).Append(',');
            sb.Append("\"license_key\":").Append(Q(r.license_key)).Append(',');
            sb.Append("\"device_id\":").Append(Q(r.device_id)).Append(',');
            sb.Append("\"token\":").Append(Q(r.token)).Append(',');
            sb.Append("\"caller_support_id\":").Append(Q(r.caller_support_id)).Append(',');
            sb.Append("\"target_support_id\":").Append(Q(r.target_support_id)).Append(',');
            sb.Append("\"after_seq\":").Append(r.after_seq).Append(',');
            sb.Append("\"binding_id\":").Append(Q(r.binding_id)).Append(',');
            sb.Append("\"cursor_epoch\":").Append(Q(r.cursor_epoch)).Append(',');
            sb.Append("\"nonce\":").Append(Q(r.nonce)).Append(',');
            sb.Append("\"ts\":").Append(r.ts);
            sb.Append('}');
            return LicenseClient.SealEnvelope(
                sb.ToString(), LicenseConfig.GetActiveFleetSharedSecret());
        }

        /// <summary>
        /// Overload resolution picks this version for a SendRequest argument, because it is more
        /// specific than the AuthRequest overload. Unlike that overload, it writes the from, to and
        /// payload fields and omits after_seq.
        /// </summary>
        private static byte[] SealRequest(SendRequest r)
        {
            var sb = new StringBuilder();
            sb.Append('{');
            sb.Append("\"v\":").Append(r.v).Append(',');
            sb.Append("\"license_key\":").Append(Q(r.license_key)).Append(',');
            sb.Append("\"device_id\":").Append(Q(r.device_id)).Append(',');
            sb.Append("\"token\":").Append(Q(r.token)).Append(',');
            sb.Append("\"caller_support_id\":").Append(Q(r.caller_support_id)).Append(',');
            sb.Append("\"target_support_id\":").Append(Q(r.target_support_id)).Append(',');
            sb.Append("\"from_support_id\":").Append(Q(r.from_support_id)).Append(',');
            sb.Append("\"to_support_id\":").Append(Q(r.to_support_id)).Append(',');
            sb.Append("\"payload_b64\":").Append(Q(r.payload_b64)).Append(',');
            sb.Append("\"binding_id\":").Append(Q(r.binding_id)).Append(',');
            sb.Append("\"cursor_epoch\":").Append(Q(r.cursor_epoch)).Append(',');
            sb.Append("\"nonce\":").Append(Q(r.nonce)).Append(',');
            sb.Append("\"ts\":").Append(r.ts);
            sb.Append('}');
            return LicenseClient.SealEnvelope(
                sb.ToString(), LicenseConfig.GetActiveFleetSharedSecret());
        }

        /// <summary>
        /// Missing keys fall back to ok = false, reason = "" and seq = 0, so a reply without ok
        /// always reads as a rejection.
        /// </summary>
        private static Ack OpenAck(byte[] body)
        {
            var opened = LicenseClient.OpenEnvelope(
                body, LicenseConfig.GetActiveFleetSharedSecret());
            string s = opened ?? string.Empty;
            if (string.IsNullOrEmpty(s)) return null;
            return new Ack
            {
                ok     = ReadBool  (s, "ok"),
                reason = ReadString(s, "reason"),
                seq    = ReadLong  (s, "seq")
            };
        }

        /// <summary>
        /// Each field is read independently by key. A key absent from the reply yields an empty
        /// string, false or 0 rather than an error.
        /// </summary>
        private static LookupResponse OpenLookup(byte[] body)
        {
            var opened = LicenseClient.OpenEnvelope(
                body, LicenseConfig.GetActiveFleetSharedSecret());
            string s = opened ?? string.Empty;
            if (string.IsNullOrEmpty(s)) return null;
            return new LookupResponse
            {
                found              = ReadBool  (s, "found"),
                support_id         = ReadString(s, "support_id"),
                device_id          = ReadString(s, "device_id"),
                device_name        = ReadString(s, "device_name"),
                fingerprint        = ReadString(s, "fingerprint"),
                static_public_b64  = ReadString(s, "static_public_b64"),
                static_public_spki_b64 = ReadString(s, "static_public_spki_b64"),
                announced_unix     = ReadLong  (s, "announced_unix"),
                reason             = ReadString(s, "reason")
            };
        }

        /// <summary>
        /// The scalar keys are read first, and messages always starts as an empty list. Each
        /// problem in locating the array returns what has been read so far with no messages.
        /// </summary>
        private static InboxResponse OpenInbox(byte[] body)
        {
            var opened = LicenseClient.OpenEnvelope(
                body, LicenseConfig.GetActiveFleetSharedSecret());
            string json = opened ?? string.Empty;
            if (string.IsNullOrEmpty(json)) return null;
            var resp = new InboxResponse
            {
                ok       = ReadBool(json, "ok"),
                next_seq = ReadLong(json, "next_seq"),
                cursor_epoch = ReadString(json, "cursor_epoch"),
                messages = new List<InboxMessage>(),
                reason   = ReadString(json, "reason")
            };

            // Finds the first occurrence of the quoted text anywhere in the reply and then the
            // first '[' after it.
            int arrKey = json.IndexOf("\"messages\"", StringComparison.Ordinal);
            if (arrKey < 0) return resp;
            int open = json.IndexOf('[', arrKey);
            if (open < 0) return resp;
            int close = MatchBracket(json, open);
            if (close < 0) return resp;

            int pos = open + 1;
            // Walks the objects between the brackets one at a time, stopping after 128 or at the
            // first object that does not close inside the array.
            while (pos < close && resp.messages.Count < MaxInboxMessages)
            {
                int objOpen = json.IndexOf('{', pos);
                if (objOpen < 0 || objOpen >= close) break;
                int objClose = MatchBrace(json, objOpen);
                if (objClose < 0 || objClose > close) break;
                string entry = json.Substring(objOpen, objClose - objOpen + 1);

                resp.messages.Add(new InboxMessage
                {
                    seq             = ReadLong  (entry, "seq"),
                    from_support_id = ReadString(entry, "from_support_id"),
                    payload_b64     = ReadString(entry, "payload_b64"),
                    sent_unix       = ReadLong  (entry, "sent_unix")
                });

                // Resuming after the closing brace moves the scan on to the next element, however
                // much text lies between elements.
                pos = objClose + 1;
            }
            return resp;
        }

        /// <summary>
        /// Returns the index of the ']' that brings the depth back to zero, counting from the '['
        /// at open, or -1 if none does. Quote characters are not treated specially here.
        /// </summary>
        private static int MatchBracket(string s, int open)
        {
            int depth = 0;
            for (int i = open; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '[') depth++;
                else if (ch == ']') { depth--; if (depth == 0) return i; }
            }
            return -1;
        }

        /// <summary>
        /// Like MatchBracket, but it skips the contents of string literals, with a backslash
        /// skipping the next character. Braces inside string values therefore do not change the
        /// depth.
        /// </summary>
        private static int MatchBrace(string s, int open)
        {
            int depth = 0;
            bool inStr = false;
            for (int i = open; i < s.Length; i++)
            {
                char ch = s[i];
                if (inStr)
                {
                    if (ch == '\\') { i++; continue; }
                    if (ch == '"')  { inStr = false; continue; }
                    continue;
                }
                if (ch == '"')      { inStr = true; continue; }
                if (ch == '{')      { depth++; continue; }
                if (ch == '}')      { depth--; if (depth == 0) return i; }
            }
            return -1;
        }

        private static string Q(string s)
        {
            if (s == null) return "\"\"";
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n");  break;
                    case '\r': sb.Append("\\r");  break;
                    case '\t': sb.Append("\\t");  break;
                    case '\b': sb.Append("\\b");  break;
                    case '\f': sb.Append("\\f");  break;
                    default:
                        if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else           sb.Append(ch);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Takes the first place the quoted key appears anywhere in the text, including nested
        /// objects or inside another value. Only spaces and tabs are skipped after the colon. A
        /// value that is not a string gives "", and an unterminated string returns what was read.
        /// </summary>
        private static string ReadString(string json, string key)
        {
            string k = "\"" + key + "\"";
            int i = json.IndexOf(k, StringComparison.Ordinal);
            if (i < 0) return string.Empty;
            int colon = json.IndexOf(':', i + k.Length);
            if (colon < 0) return string.Empty;
            int p = colon + 1;
            while (p < json.Length && (json[p] == ' ' || json[p] == '\t')) p++;
            if (p >= json.Length || json[p] != '"') return string.Empty;
            p++;
            var sb = new StringBuilder();
            while (p < json.Length)
            {
                char ch = json[p];
                if (ch == '\\' && p + 1 < json.Length)
                {
                    char n = json[p + 1];
                    if (n == '"')  sb.Append('"');
                    else if (n == '\\') sb.Append('\\');
                    else if (n == 'n')  sb.Append('\n');
                    else if (n == 'r')  sb.Append('\r');
                    else if (n == 't')  sb.Append('\t');
                    else if (n == 'u' && p + 5 < json.Length)
                    {
                        int code;
                        if (int.TryParse(json.Substring(p + 2, 4),
                            NumberStyles.HexNumber, null, out code))
                        {
                            sb.Append((char)code);
                        }
                        p += 4;
                    }
                    else sb.Append(n);
                    p += 2;
                    continue;
                }
                if (ch == '"') break;
                sb.Append(ch);
                p++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// True only if the four characters after the colon and any spaces or tabs are exactly
        /// "true". Values such as "True", 1 or "true" in quotes read as false.
        /// </summary>
        private static bool ReadBool(string json, string key)
        {
            string k = "\"" + key + "\"";
            int i = json.IndexOf(k, StringComparison.Ordinal);
            if (i < 0) return false;
            int colon = json.IndexOf(':', i + k.Length);
            if (colon < 0) return false;
            int p = colon + 1;
            while (p < json.Length && (json[p] == ' ' || json[p] == '\t')) p++;
            // Compare against JSON's lowercase literal.
            return p + 3 < json.Length && json.Substring(p, 4) == "true";
        }

        /// <summary>
        /// Reads an optional sign followed by digits. A quoted number, a missing key or a value
        /// that overflows a long yields 0. For example, "seq": -5 gives -5 and "seq":"7" gives 0.
        /// </summary>
        private static long ReadLong(string json, string key)
        {
            string k = "\"" + key + "\"";
            int i = json.IndexOf(k, StringComparison.Ordinal);
            if (i < 0) return 0;
            int colon = json.IndexOf(':', i + k.Length);
            if (colon < 0) return 0;
            int p = colon + 1;
            while (p < json.Length && (json[p] == ' ' || json[p] == '\t')) p++;
            int start = p;
            if (p < json.Length && (json[p] == '-' || json[p] == '+')) p++;
            while (p < json.Length && char.IsDigit(json[p])) p++;
            if (p == start) return 0;
            long v;
            if (!long.TryParse(json.Substring(start, p - start), out v)) return 0;
            return v;
        }

        // -----------------------------------------------------------------
        // Wire records
        // -----------------------------------------------------------------
        private class AnnounceRequest
        {
            /// <summary>
            /// Protocol version; the announce and auth requests both send 2.
            /// </summary>
            public int    v;
            public string support_id;
            public string device_id;
            public string device_name;
            public string fingerprint;
            public string static_public_b64;
            public string static_public_spki_b64;
            public string license_key;
            public string token;
            public string binding_id;
            public string nonce;
            /// <summary>
            /// Unix seconds from UnixNow at the time the request was built.
            /// </summary>
            public long   ts;
        }

        /// <summary>
        /// Base body for inbox, lookup, snapshot and withdraw requests, and the source of the
        /// shared fields copied into SendRequest.
        /// </summary>
        private class AuthRequest
        {
            public int    v;
            public string license_key;
            public string device_id;
            public string token;
            public string caller_support_id;
            public string target_support_id;
            /// <summary>
            /// Inbox sequence floor sent to the service; zero for every request except the inbox
            /// poll.
            /// </summary>
            public long   after_seq;
            public string binding_id;
            /// <summary>
            /// Empty unless DrainInboxAsync copies in the epoch captured from the inbox cursor.
            /// </summary>
            public string cursor_epoch;
            public string nonce;
            public long   ts;
        }

        /// <summary>
        /// Inherits the auth fields so that SealRequest(SendRequest) can write both sets into one
        /// object.
        /// </summary>
        private class SendRequest : AuthRequest
        {
            public string from_support_id;
            public string to_support_id;
            public string payload_b64;
        }

        /// <summary>
        /// Snapshot of the lifecycle fields that BeginStop detaches, so the loops can be awaited
        /// and their source disposed without holding the lock.
        /// </summary>
        private sealed class StopState
        {
            public CancellationTokenSource Cancellation;
            public Task AnnounceLoop;
            public Task PollLoop;
            public string BindingId;
        }

        /// <summary>
        /// The reply shape shared by announce, send and withdraw.
        /// </summary>
        private class Ack
        {
            public bool   ok;
            public string reason;
            public long   seq;
        }

        private class LookupResponse
        {
            public bool   found;
            public string support_id;
            public string device_id;
            public string device_name;
            public string fingerprint;
            public string static_public_b64;
            public string static_public_spki_b64;
            public long   announced_unix;
            public string reason;
        }

        /// <summary>
        /// messages is never null after OpenInbox, which starts it as an empty list.
        /// </summary>
        private class InboxResponse
        {
            public bool              ok;
            public long              next_seq;
            public string            cursor_epoch;
            public List<InboxMessage> messages;
            public string            reason;
        }

        private class InboxMessage
        {
            /// <summary>
            /// Compared against the cursor's floor by IsNewSequence in DrainInboxAsync.
            /// </summary>
            public long   seq;
            public string from_support_id;
            public string payload_b64;
            public long   sent_unix;
        }
    }
}
