/*
 * Turns engine threat-action results into alert payloads and POSTs them as JSON to the webhook
 * destinations stored in settings. HookEngines subscribes OnActionExecuted to the engine's
 * ActionExecuted event. Each event builds a payload and hands it to DispatchAsync, which reloads
 * the destinations and filters them by enabled flag, minimum severity and a limit of ten sends per
 * destination per minute, then posts to each one in turn. PostAsync checks the URL again, picks a
 * body formatter by destination kind and counts only 2xx replies as success. Destinations are kept
 * as one JSON string, written and read by a small hand-written encoder and scanner, and checked on
 * both save and load.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Quarivio.Core.Alerts
{
    /// <summary>
    /// Watches threat-action results from the Quarivio engine and POSTs a
    /// JSON payload to each configured webhook destination (Slack,
    /// Microsoft Teams, or generic JSON), formatted by
    /// <see cref="WebhookFormatters"/> for that host.
    /// </summary>
    public class AlertHookService : IDisposable
    {
        /// <summary>
        /// Single shared instance, created lazily on first access; Lazy's default thread-safe mode
        /// gives concurrent first callers the same object.
        /// </summary>
        public static AlertHookService Instance => _instance.Value;
        private static readonly Lazy<AlertHookService> _instance =
            new Lazy<AlertHookService>(() => new AlertHookService());

        private readonly HttpClient _http;
        /// <summary>
        /// Rate state per destination Id, shared by concurrent dispatches; entries are created on
        /// first use and are not removed anywhere in this class.
        /// </summary>
        private readonly ConcurrentDictionary<string, RateState> _perDest = new ConcurrentDictionary<string, RateState>();
        /// <summary>
        /// Sends allowed per destination within one window, so the eleventh alert inside a minute
        /// is suppressed.
        /// </summary>
        private const int MaxPerMinute = 10;

        /// <summary>
        /// Counters for one destination's current window. CheckRate reads and writes them while
        /// locked on the instance, and DispatchAsync bumps Suppressed with Interlocked.
        /// </summary>
        private class RateState
        {
            public DateTime WindowStart = DateTime.UtcNow;
            public int Sent;
            public int Suppressed;
            public DateTime LastFlush = DateTime.UtcNow;
        }

        private AlertHookService()
        {
            // Redirects are not followed, so a 3xx reply comes back to PostAsync and counts there
            // as a failure; cookies are neither stored nor sent.
            _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            {
                // A hung endpoint fails after ten seconds, and PostAsync catches the resulting
                // cancellation exception and returns it as a failed result.
                Timeout = TimeSpan.FromSeconds(10),
            };
        }

        // ----- engine hooking -----

        public void HookEngines()
        {
            try
            {
                var eng = Quarivio.Core.QuarivioEngine.ThreatActions;
                if (eng != null)
                {
                    // Removing before adding leaves exactly one subscription even when HookEngines
                    // is called repeatedly; removing a handler that is not attached has no effect.
                    eng.ActionExecuted -= OnActionExecuted;
                    eng.ActionExecuted += OnActionExecuted;
                }
            }
            catch (Exception ex)
            {
                // The logger call has its own guard so that a logging failure cannot escape from
                // hook setup.
                try { Quarivio.Core.Logging.EventLogger.Instance.Warning("Alerts", "HookEngines: " + ex.Message); } catch { }
            }
        }

        public void UnhookEngines()
        {
            try
            {
                var eng = Quarivio.Core.QuarivioEngine.ThreatActions;
                if (eng != null) eng.ActionExecuted -= OnActionExecuted;
            }
            catch { /* best effort */ }
        }

        /// <summary>
        /// Runs on whichever thread raises the engine event; responses without a threat are
        /// ignored.
        /// </summary>
        private void OnActionExecuted(object sender, ThreatResponse response)
        {
            try
            {
                if (response == null || response.Threat == null) return;
                var payload = new AlertPayload
                {
                    Kind = "Detection",
                    Severity = response.Threat.Severity,
                    DeviceId = Quarivio.Core.QuarivioEngine.FleetIdentity?.DeviceId ?? "",
                    DeviceName = Environment.MachineName,
                    TimestampUtc = DateTime.UtcNow,
                    Summary = (response.Threat.ThreatName ?? "Threat") + " on " + (response.Threat.FilePath ?? "unknown"),
                    Details = response.Message ?? "",
                    SuggestedAction = response.ActionTaken.ToString(),
                };
                // DispatchAsync keeps running on this thread until its first awaited POST, which
                // includes loading and parsing the destinations, and only then returns a task that
                // nobody awaits. Its own catch keeps that task from faulting.
                DispatchAsync(payload); // fire-and-forget; returns immediately
            }
            catch { /* never throws into the engine finish path */ }
        }

        // ----- dispatch -----

        public async Task DispatchAsync(AlertPayload payload)
        {
            if (payload == null) return;
            try
            {
                // Destinations are read from settings again on every dispatch, so saved changes
                // apply to the next alert without re-hooking.
                var dests = LoadDestinations();
                foreach (var d in dests)
                {
                    if (!d.Enabled) continue;
                    // Severity is compared as an ordered enum; a payload below the threshold is
                    // skipped without using up a rate slot.
                    if (payload.Severity < d.MinSeverity) continue;
                    if (!CheckRate(d.Id))
                    {
                        // CheckRate logs and clears these suppressions when this destination's
                        // next window begins.
                        Interlocked.Increment(ref _perDest.GetOrAdd(d.Id, _ => new RateState()).Suppressed);
                        continue;
                    }
                    // Destinations are posted one after another, so a slow endpoint delays the
                    // rest by up to the client timeout; the result of each post is discarded.
                    await PostAsync(d, payload).ConfigureAwait(false);
                }
            }
            catch (Exception ex) { try { Logging.EventLogger.Instance.Warning("Alerts", "DispatchAsync: " + ex.Message); } catch { } }
        }

        /// <summary>Fire a one-off test payload at a single destination (does not go through rate limit).</summary>
        public async Task<(bool ok, string detail)> TestAsync(AlertDestination dest)
        {
            // Unlike DispatchAsync, this ignores Enabled, MinSeverity and the rate limit, but
            // PostAsync still checks the URL.
            if (dest == null) return (false, "no destination");
            try
            {
                return await PostAsync(dest, new AlertPayload
                {
                    Kind = "Test",
                    Severity = Quarivio.Models.ThreatSeverity.Low,
                    DeviceId = Quarivio.Core.QuarivioEngine.FleetIdentity?.DeviceId ?? "",
                    DeviceName = Environment.MachineName,
                    TimestampUtc = DateTime.UtcNow,
                    Summary = "Quarivio webhook test",
                    Details = "If you can read this, the webhook is wired correctly.",
                    SuggestedAction = "no action",
                }).ConfigureAwait(false);
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        private async Task<(bool ok, string detail)> PostAsync(AlertDestination dest, AlertPayload payload)
        {
            try
            {
                // Passing dest?.Url makes a null destination fail here as "not absolute" before
                // dest.Kind is read.
                if (!TryValidateDestinationUri(dest?.Url, out Uri endpoint, out string destinationError))
                    return (false, destinationError);

                string body;
                // Any kind other than Slack or Teams gets the generic JSON body.
                switch (dest.Kind)
                {
                    case AlertDestinationKind.Slack: body = WebhookFormatters.FormatSlack(payload); break;
                    case AlertDestinationKind.Teams: body = WebhookFormatters.FormatTeams(payload); break;
                    default: body = WebhookFormatters.FormatGeneric(payload); break;
                }
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (var resp = await _http.PostAsync(endpoint, content).ConfigureAwait(false))
                {
                    int code = (int)resp.StatusCode;
                    // Only 2xx counts as delivered; the detail is the numeric status followed by
                    // the reason phrase, such as "404 Not Found".
                    return (code >= 200 && code < 300, code + " " + resp.ReasonPhrase);
                }
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        // ----- rate limiting -----

        /// <summary>True if a send is allowed right now; resets the window each minute and flushes a suppressed count.</summary>
        private bool CheckRate(string destId)
        {
            // Under contention GetOrAdd may run the factory more than once, but only one RateState
            // is stored, and that is the one locked.
            var st = _perDest.GetOrAdd(destId, _ => new RateState());
            lock (st)
            {
                var now = DateTime.UtcNow;
                // Windows are fixed, not sliding: the first call made a minute or more after
                // WindowStart opens a new window at that moment. For example, ten sends between 0s
                // and 50s fill the window, a call at 55s is refused, and a call at 61s resets Sent
                // to 0 and is allowed.
                if ((now - st.WindowStart).TotalMinutes >= 1.0)
                {
                    st.WindowStart = now;
                    st.Sent = 0;
                    if (st.Suppressed > 0)
                    {
                        // The coalesced count is reported only when a later send attempt arrives
                        // after the window ends; if no further alert comes, it stays pending.
                        try { Logging.EventLogger.Instance.Info("Alerts", "Coalesced " + st.Suppressed + " alerts to " + destId); } catch { }
                        st.Suppressed = 0;
                    }
                }
                // Sent stops at MaxPerMinute because refused calls do not increment it.
                if (st.Sent >= MaxPerMinute) return false;
                st.Sent++;
                return true;
            }
        }

        // ----- persistence (QuarivioSettings as the source of truth) -----

        public IReadOnlyList<AlertDestination> LoadDestinations()
        {
            // Missing settings parse as an empty array. ParseDestinations already swallows its own
            // errors, so this catch covers reading the settings.
            try { return ParseDestinations(Quarivio.Core.QuarivioSettings.Current?.AlertDestinations ?? "[]"); }
            catch { return Array.Empty<AlertDestination>(); }
        }

        /// <summary>
        /// Every enabled destination is checked first, so one invalid URL throws before anything is
        /// written; disabled entries may keep a bad URL. A null list is saved as "[]".
        /// </summary>
        public void SaveDestinations(IList<AlertDestination> dests)
        {
            if (dests != null)
            {
                foreach (var destination in dests)
                {
                    if (destination != null
                        && destination.Enabled
                        && !TryValidateDestinationUri(destination.Url, out _, out string sanitized))
                    {
                        throw new System.IO.InvalidDataException("Invalid alert destination: " + sanitized);
                    }
                }
            }

            string json = EncodeDestinations(dests);
            // Saving succeeds only if the commit reports success and the current settings read
            // back exactly the same JSON string. Otherwise the IOException carries the commit
            // error, or the readback message when no error was given.
            if (!QuarivioSettings.TryUpdateAndCommit(s => s.AlertDestinations = json,
                    out string error)
                || !string.Equals(QuarivioSettings.Current.AlertDestinations, json,
                    StringComparison.Ordinal))
            {
                throw new System.IO.IOException(
                    "Alert destinations were not saved to protected settings: "
                    + (error ?? "protected readback failed."));
            }
        }

        // ----- JSON serialization -----

        /// <summary>Parses a JSON array of destination objects. Never throws; returns whatever parsed cleanly.</summary>
        public static List<AlertDestination> ParseDestinations(string json)
        {
            // A hand-written scanner rather than a JSON library: it reads only the six known keys
            // of each object and ignores everything else.
            var list = new List<AlertDestination>();
            try
            {
                if (string.IsNullOrEmpty(json)) return list;
                // Everything before the first '[' is skipped, and with no '[' the result is empty.
                int i = 0;
                while (i < json.Length && json[i] != '[') i++;
                if (i >= json.Length) return list;
                i++;
                while (i < json.Length)
                {
                    while (i < json.Length && (json[i] == ',' || char.IsWhiteSpace(json[i]))) i++;
                    if (i >= json.Length || json[i] == ']') break;
                    // Stray characters between objects are stepped over one at a time.
                    if (json[i] != '{') { i++; continue; }
                    int start = i; int depth = 0; bool inStr = false;
                    while (i < json.Length)
                    {
                        // Braces inside string values are skipped, so a name or URL
                        // containing '{' or '}' does not change the depth.
                        if (inStr) { if (json[i] == '\\' && i + 1 < json.Length) i++; else if (json[i] == '"') inStr = false; }
                        else if (json[i] == '"') inStr = true;
                        else if (json[i] == '{') depth++;
                        else if (json[i] == '}') { depth--; if (depth == 0) { i++; break; } }
                        // An unterminated object runs to the end of the string, and that remainder
                        // is still parsed as one object.
                        i++;
                    }
                    string obj = json.Substring(start, i - start);
                    // Enabled defaults to true when the key is absent or its value is not a bare
                    // boolean literal.
                    var d = new AlertDestination
                    {
                        Id = ReadStr(obj, "id"),
                        Name = ReadStr(obj, "name"),
                        Url = ReadStr(obj, "url"),
                        Enabled = ReadBool(obj, "enabled", true),
                    };
                    // Enum names match case-insensitively; a missing or unparsable kind or
                    // severity keeps the AlertDestination default.
                    if (Enum.TryParse(ReadStr(obj, "kind"), true, out AlertDestinationKind k)) d.Kind = k;
                    if (Enum.TryParse(ReadStr(obj, "minSeverity"), true, out Quarivio.Models.ThreatSeverity ms)) d.MinSeverity = ms;
                    // A missing id gets a fresh 32-hex-digit Guid on each load, so it stays stable
                    // only once the list is saved back.
                    if (string.IsNullOrEmpty(d.Id)) d.Id = Guid.NewGuid().ToString("N");
                    // The same URL rules apply here as in PostAsync and SaveDestinations.
                    if (!TryValidateDestinationUri(d.Url, out _, out string urlError))
                    {
                        // Keep the record so it can be repaired in settings, but disabled.
                        d.Enabled = false;
                    }
                    list.Add(d);
                }
            }
            catch { /* best-effort; return partial */ }
            return list;
        }

        public static string EncodeDestinations(IList<AlertDestination> dests)
        {
            // Writes the same six keys that ParseDestinations reads, with enums written by name so
            // Enum.TryParse can read them back.
            if (dests == null) return "[]";
            var sb = new StringBuilder();
            sb.Append('[');
            for (int i = 0; i < dests.Count; i++)
            {
                if (i > 0) sb.Append(',');
                var d = dests[i];
                sb.Append('{');
                sb.Append("\"id\":").Append(JsonStr(d.Id ?? "")).Append(',');
                sb.Append("\"name\":").Append(JsonStr(d.Name ?? "")).Append(',');
                sb.Append("\"kind\":").Append(JsonStr(d.Kind.ToString())).Append(',');
                sb.Append("\"url\":").Append(JsonStr(d.Url ?? "")).Append(',');
                sb.Append("\"minSeverity\":").Append(JsonStr(d.MinSeverity.ToString())).Append(',');
                sb.Append("\"enabled\":").Append(d.Enabled ? "true" : "false");
                sb.Append('}');
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Finds the first quoted occurrence of the key, then the next ':' and the next '"' after
        /// it, and reads up to the closing quote, where a backslash makes the following character
        /// literal. Returns null when any of these markers is missing.
        /// </summary>
        private static string ReadStr(string obj, string key)
        {
            int idx = obj.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (idx < 0) return null;
            int colon = obj.IndexOf(':', idx);
            if (colon < 0) return null;
            int q = obj.IndexOf('"', colon + 1);
            if (q < 0) return null;
            int p = q + 1;
            var sb = new StringBuilder();
            while (p < obj.Length)
            {
                char c = obj[p];
                if (c == '\\' && p + 1 < obj.Length) { sb.Append(obj[p + 1]); p += 2; continue; }
                if (c == '"') break;
                sb.Append(c);
                p++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads a bare true or false literal after the colon, case-insensitively; a quoted "true"
        /// or any other value yields the fallback.
        /// </summary>
        private static bool ReadBool(string obj, string key, bool fallback)
        {
            int idx = obj.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (idx < 0) return fallback;
            int colon = obj.IndexOf(':', idx);
            if (colon < 0) return fallback;
            int p = colon + 1;
            while (p < obj.Length && char.IsWhiteSpace(obj[p])) p++;
            if (obj.Length >= p + 4 && obj.Substring(p, 4).Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (obj.Length >= p + 5 && obj.Substring(p, 5).Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return fallback;
        }

        /// <summary>
        /// Prefixes quotes and backslashes with a backslash and writes newline and carriage return
        /// as \n and \r; other characters are copied unchanged.
        /// </summary>
        private static string JsonStr(string s)
        {
            var sb = new StringBuilder();
            sb.Append('"');
            var t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else sb.Append(c);
            }
            sb.Append('"');
            return sb.ToString();
        }

        internal static bool TryValidateDestinationUri(string value, out Uri endpoint, out string error)
        {
            endpoint = null;
            error = null;
            if (string.IsNullOrWhiteSpace(value)
                || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out endpoint))
            {
                error = "webhook URL is not absolute";
                return false;
            }
            if (endpoint.Scheme != Uri.UriSchemeHttps)
            {
                error = "webhook URL must use HTTPS";
                return false;
            }
            if (!string.IsNullOrEmpty(endpoint.UserInfo))
            {
                error = "webhook URL must not contain embedded credentials";
                return false;
            }
            if (!string.IsNullOrEmpty(endpoint.Fragment))
            {
                error = "webhook URL must not contain a fragment";
                return false;
            }

            // A trailing dot is trimmed, so "localhost." is treated the same as "localhost".
            string host = endpoint.Host.TrimEnd('.').ToLowerInvariant();
            if (host.Length == 0 || host == "localhost" || host.EndsWith(".localhost")
                || host.EndsWith(".local") || host.EndsWith(".internal")
                || host.EndsWith(".invalid") || host.EndsWith(".test"))
            {
                error = "webhook host is local or reserved";
                return false;
            }

            // Only hosts written as IP literals are checked against address ranges; host names are
            // judged by the suffix list above.
            if (System.Net.IPAddress.TryParse(host, out var address)
                && !IsPublicAddress(address))
            {
                error = "webhook host is not a public address";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false for loopback, unspecified and none addresses, private, link-local and
        /// multicast IPv4, and non-global IPv6 ranges; any other address family also counts as
        /// non-public.
        /// </summary>
        private static bool IsPublicAddress(System.Net.IPAddress address)
        {
            if (address == null || System.Net.IPAddress.IsLoopback(address)) return false;

            if (address.Equals(System.Net.IPAddress.Any) || address.Equals(System.Net.IPAddress.None)
                || address.Equals(System.Net.IPAddress.IPv6Any)
                || address.Equals(System.Net.IPAddress.IPv6None))
                return false;

            if (address.IsIPv4MappedToIPv6) return IsPublicAddress(address.MapToIPv4());

            byte[] b = address.GetAddressBytes();
            if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                if (b[0] == 0 || b[0] == 10 || b[0] == 127) return false;
                if (b[0] == 169 && b[1] == 254) return false;
                if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;
                if (b[0] == 192 && b[1] == 168) return false;
                if (b[0] >= 224) return false; // multicast and reserved
                return true;
            }

            if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal
                    || address.IsIPv6Multicast)
                    return false;
                // Masking the first byte with 0xfe rejects the unique-local range fc00::/7, which
                // covers both the fc and fd prefixes.
                return (b[0] & 0xfe) != 0xfc;
            }

            return false;
        }

        /// <summary>
        /// Releases the shared HTTP client held by this instance.
        /// </summary>
        public void Dispose()
        {
            try { _http.Dispose(); } catch { }
        }
    }
}
