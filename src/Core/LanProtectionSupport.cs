/*
 * Holds three independent helpers that share no state. WanIpProbe learns the public IP by asking
 * three https providers in turn, publishes only an answer at least two agree on, and keeps it in a
 * small file in the user's application-data folder so it survives restarts. FleetFirewallHardener
 * counts packets per source in one-second and one-minute windows and puts offenders on a timed
 * deny-list that Inspect checks before counting; a 20-second sweep started by Start drops expired
 * blocks and idle counters. SingleFlightOperation lets concurrent callers share one running task
 * under one timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Logging;

namespace Quarivio.Core
{
    /// <summary>
    /// Fetches the device's public (WAN) IP from one of several
    /// well-known https services and exposes the cached value. We
    /// use three different providers so that no single provider is
    /// a sole source of truth (they go down, rate-limit, or change
    /// format).
    ///
    /// Start() runs a timer that refreshes the value periodically.
    /// </summary>
    public class WanIpProbe : IDisposable
    {
        /// <summary>
        /// One client is shared by all probe instances and every refresh; Dispose leaves it alone.
        /// </summary>
        static readonly HttpClient Http = CreateHttpClient();
        static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Queried one after another, in this order, on every refresh. With three providers, at
        /// most one distinct answer can reach the two votes needed to publish.
        /// </summary>
        static readonly Uri[] Endpoints =
        {
            new Uri("https://api.ipify.org/"),
            new Uri("https://icanhazip.com/"),
            new Uri("https://checkip.amazonaws.com/")
        };
        /// <summary>
        /// A textual IP address is far shorter than this, so longer declared or actual bodies count
        /// as no answer.
        /// </summary>
        const int MaxResponseBytes = 128;
        /// <summary>
        /// Cache files larger than this are ignored on load.
        /// </summary>
        const int MaxCacheBytes = 256;

        /// <summary>
        /// Stays null until the cache load or a refresh succeeds, so Current can return null.
        /// </summary>
        string _lastValue;
        DateTime _lastUpdatedUtc;
        Timer _timer;
        bool _disposed;
        readonly string _cachePath;
        public string Current
        {
            get { lock (_lock) return _lastValue; }
        }
        public DateTime LastUpdatedUtc
        {
            get { lock (_lock) return _lastUpdatedUtc; }
        }

        readonly object _lock = new object();

        public WanIpProbe()
        {
            // Failures creating the folder or reading the cache are swallowed, leaving Current
            // null until the first agreed refresh; the refresh path also catches cache-write
            // errors.
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Quarivio");
            try { if (!Directory.Exists(root)) Directory.CreateDirectory(root); } catch { }
            _cachePath = Path.Combine(root, "wan-ip.txt");
            try { LoadCache(); } catch { }
        }

        /// <summary>
        /// With redirects off, a 3xx reply is not followed and fails the 200 check. With
        /// decompression off, the byte limits measure the bytes exactly as sent.
        /// </summary>
        static HttpClient CreateHttpClient()
        {
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                CheckCertificateRevocationList = true,
                AutomaticDecompression = DecompressionMethods.None,
            };
            var client = new HttpClient(handler, true);
            // Applies per request, so a refresh that waits out all three providers can take about
            // 24 seconds.
            client.Timeout = TimeSpan.FromSeconds(8);
            client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "text/plain");
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Quarivio-WanIpProbe/1");
            return client;
        }

        /// <summary>
        /// The first refresh fires two seconds after Start, then every 15 minutes; the callback
        /// discards the returned task. A second call is ignored while the timer exists.
        /// </summary>
        public void Start()
        {
            if (_timer != null) return;
            _timer = new Timer(_ => { _ = RefreshAsync(); },
                               null,
                               TimeSpan.FromSeconds(2),
                               RefreshInterval);
        }

        /// <summary>
        /// Asks every provider in turn and publishes the IP that at least
        /// two providers agree on; otherwise returns the current value.
        /// </summary>
        public async Task<string> RefreshAsync()
        {
            // Vote: collect all non-empty answers and pick the one that
            // appears most often, ties broken by ordinal order. We refuse
            // to publish a WAN IP unless at least two independent
            // providers agree on it.
            var votes = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var endpoint in Endpoints)
            {
                string v = await QueryEndpointAsync(endpoint).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(v))
                {
                    int count;
                    votes.TryGetValue(v, out count);
                    votes[v] = count + 1;
                }
            }

            // Example: answers A, A, B give A two votes, and A is published. Answers A, B, null or
            // A, B, C leave nothing at two, so latest is null.
            string latest = votes
                .Where(v => v.Value >= 2)
                .OrderByDescending(v => v.Value)
                .ThenBy(v => v.Key, StringComparer.Ordinal)
                .Select(v => v.Key)
                .FirstOrDefault();
            // On disagreement the value and timestamp stay untouched, so LastUpdatedUtc shows when
            // agreement was last reached.
            if (string.IsNullOrEmpty(latest))
                return Current;
            lock (_lock)
            {
                _lastValue = latest;
                _lastUpdatedUtc = DateTime.UtcNow;
            }
            // The value is published in memory first; a failed write only loses it across
            // restarts.
            try { WriteCacheAtomically(latest); } catch { }
            return latest;
        }

        static async Task<string> QueryEndpointAsync(Uri endpoint)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, endpoint))
                using (var response = await Http.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        return null;
                    // ContentLength is absent on chunked replies, and then only ReadBoundedAsync
                    // enforces the limit. A declared length of zero or more than 128 is rejected
                    // before reading.
                    var declaredLength = response.Content.Headers.ContentLength;
                    if (declaredLength.HasValue &&
                        (declaredLength.Value < 1 || declaredLength.Value > MaxResponseBytes))
                        return null;
                    using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        byte[] raw = await ReadBoundedAsync(stream, MaxResponseBytes)
                            .ConfigureAwait(false);
                        // The strict decoder throws on invalid UTF-8, which the catch below turns
                        // into null. Trim removes surrounding whitespace such as a trailing
                        // newline.
                        string body = new UTF8Encoding(false, true).GetString(raw).Trim();
                        IPAddress parsed;
                        // Non-public answers are rejected here, so a LAN or reserved address can
                        // never gather votes.
                        if (!IPAddress.TryParse(body, out parsed) || !IsPublicAddress(parsed))
                            return null;
                        return parsed.ToString();
                    }
                }
            }
            catch
            {
                // Timeouts, network and TLS errors, the size limit and decoding errors all end
                // here as a missing vote.
                return null;
            }
        }

        /// <summary>
        /// Reads to end of stream and throws as soon as more than limit bytes have arrived. Each
        /// read asks for at most limit+1 minus what is held, so at most one byte over the limit is
        /// buffered. Example with limit 128: a 12-byte body returns after the next read yields 0. A
        /// 200-byte body throws when the total reaches 129.
        /// </summary>
        internal static async Task<byte[]> ReadBoundedAsync(Stream stream, int limit)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            if (limit < 1 || limit > 4096) throw new ArgumentOutOfRangeException("limit");
            // The scratch buffer never exceeds MaxResponseBytes, even for a larger limit, which
            // then just takes more reads.
            var buffer = new byte[Math.Min(MaxResponseBytes, limit + 1)];
            using (var bounded = new MemoryStream(Math.Min(limit, MaxResponseBytes)))
            {
                while (true)
                {
                    int read = await stream.ReadAsync(
                        buffer, 0, Math.Min(buffer.Length, limit + 1 - (int)bounded.Length))
                        .ConfigureAwait(false);
                    if (read <= 0) break;
                    bounded.Write(buffer, 0, read);
                    if (bounded.Length > limit)
                        throw new InvalidDataException("WAN IP response exceeded the byte limit");
                }
                return bounded.ToArray();
            }
        }

        /// <summary>
        /// Loopback and any family other than IPv4 or IPv6 return false.
        /// </summary>
        internal static bool IsPublicAddress(IPAddress address)
        {
            if (address == null || IPAddress.IsLoopback(address)) return false;
            byte[] bytes = address.GetAddressBytes();
            if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                int a = bytes[0], b = bytes[1];
                return !(a == 0 || a == 10 || a == 127 ||
                         (a == 100 && b >= 64 && b <= 127) ||
                         (a == 169 && b == 254) || (a == 172 && b >= 16 && b <= 31) ||
                         (a == 192 && b == 0) || (a == 192 && b == 168) ||
                         (a == 198 && (b == 18 || b == 19)) || a >= 224);
            }
            if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                return false;
            if (address.IsIPv6LinkLocal || address.IsIPv6Multicast ||
                address.IsIPv6SiteLocal || address.IsIPv6Teredo)
                return false;
            // Addresses whose first byte is fc or fd are unique-local and rejected.
            return !(bytes[0] == 0xfc || bytes[0] == 0xfd);
        }

        /// <summary>
        /// Runs only from the constructor, before the object is shared, so it sets the fields
        /// without the lock. Files that are empty, over 256 bytes or reparse points are skipped.
        /// Invalid UTF-8 throws and is swallowed by the caller. The file's last-write time becomes
        /// LastUpdatedUtc, so a restored value keeps its real age.
        /// </summary>
        void LoadCache()
        {
            var info = new FileInfo(_cachePath);
            if (!info.Exists || info.Length < 1 || info.Length > MaxCacheBytes ||
                (info.Attributes & FileAttributes.ReparsePoint) != 0)
                return;
            string candidate;
            using (var stream = new FileStream(_cachePath, FileMode.Open, FileAccess.Read,
                FileShare.Read, MaxCacheBytes, FileOptions.SequentialScan))
            using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), false, MaxCacheBytes))
                candidate = reader.ReadToEnd().Trim();
            IPAddress parsed;
            if (!IPAddress.TryParse(candidate, out parsed) || !IsPublicAddress(parsed))
                return;
            _lastValue = parsed.ToString();
            _lastUpdatedUtc = info.LastWriteTimeUtc;
        }

        /// <summary>
        /// Writes a uniquely named temp file in the same folder and flushes it through to disk. It
        /// then swaps the file in with File.Replace, or File.Move when no cache exists yet, so a
        /// reader sees either the old file or the complete new one. A cache file or folder that is
        /// a reparse point makes it throw instead.
        /// </summary>
        void WriteCacheAtomically(string value)
        {
            string dir = Path.GetDirectoryName(_cachePath);
            if (string.IsNullOrEmpty(dir)) throw new InvalidOperationException("WAN IP cache directory is invalid");
            var dirInfo = new DirectoryInfo(dir);
            if ((dirInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("WAN IP cache directory cannot be a reparse point");
            if (File.Exists(_cachePath) &&
                (File.GetAttributes(_cachePath) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("WAN IP cache cannot be a reparse point");
            byte[] data = new UTF8Encoding(false, true).GetBytes(value);
            string tmp = Path.Combine(dir, ".wan-ip-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // CreateNew throws rather than overwrite if the random name already exists.
                using (var temp = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    temp.Write(data, 0, data.Length);
                    temp.Flush(true);
                }
                // No backup file is kept, and metadata merge errors are ignored.
                if (File.Exists(_cachePath)) File.Replace(tmp, _cachePath, null, true);
                else File.Move(tmp, _cachePath);
            }
            finally
            {
                // After a successful replace or move the temp path is gone; this only cleans up
                // after a failure.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                Array.Clear(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Stops future ticks only. A refresh already running still finishes and may write the
        /// cache.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { _timer?.Dispose(); } catch { }
            _timer = null;
        }
    }

    /// <summary>
    /// Lightweight per-source gate: keeps packet rates per source
    /// address and temporarily deny-lists sources that burst, sustain
    /// a high rate, flood broadcasts or are reported for ARP spoofing.
    /// </summary>
    public class FleetFirewallHardener : IDisposable
    {
        /// <summary>
        /// Windows are fixed, not sliding: each restarts on the first packet at least one second
        /// (or minute) after it began. So 150 packets at the end of one second and 150 at the start
        /// of the next are never added together.
        /// </summary>
        class RateBucket
        {
            readonly object _lock = new object();
            long _packetsThisSecond;
            long _broadcastsThisSecond;
            long _packetsLastMinute;
            DateTime _lastSecondTick = DateTime.UtcNow;
            DateTime _lastMinuteTick = DateTime.UtcNow;

            public long PacketsThisSecond { get { lock (_lock) return _packetsThisSecond; } }
            public long BroadcastsThisSecond { get { lock (_lock) return _broadcastsThisSecond; } }
            public long PacketsLastMinute { get { lock (_lock) return _packetsLastMinute; } }
            /// <summary>
            /// Set inside the lock but read without it by SweepExpired to find buckets idle for
            /// five minutes.
            /// </summary>
            public DateTime LastSeenUtc { get; private set; }

            /// <summary>
            /// Resets run before counting, so the packet that opens a new window counts as its
            /// first.
            /// </summary>
            public void Note(int bytes, bool isBroadcast)
            {
                lock (_lock)
                {
                    DateTime now = DateTime.UtcNow;
                    LastSeenUtc = now;
                    if ((now - _lastSecondTick).TotalSeconds >= 1.0)
                    {
                        _packetsThisSecond = 0;
                        _broadcastsThisSecond = 0;
                        _lastSecondTick = now;
                    }
                    if ((now - _lastMinuteTick).TotalMinutes >= 1.0)
                    {
                        _packetsLastMinute = 0;
                        _lastMinuteTick = now;
                    }
                    _packetsThisSecond++;
                    _packetsLastMinute++;
                    if (isBroadcast) _broadcastsThisSecond++;
                }
            }
        }

        /// <summary>
        /// Updated with Interlocked because Inspect may run on many threads at once.
        /// </summary>
        long _packetsInspected, _packetsBlocked;
        long _arpSpoofAlerts, _broadcastStormAlerts;

        public long PacketsInspected { get { return System.Threading.Interlocked.Read(ref _packetsInspected); } }
        public long PacketsBlocked { get { return System.Threading.Interlocked.Read(ref _packetsBlocked); } }
        public long ArpSpoofAlerts { get { return System.Threading.Interlocked.Read(ref _arpSpoofAlerts); } }
        public long BroadcastStormAlerts { get { return System.Threading.Interlocked.Read(ref _broadcastStormAlerts); } }
        /// <summary>
        /// Includes expired entries until the next sweep removes them.
        /// </summary>
        public int DenyListSize { get { return _deny.Count; } }

        readonly object _lock = new object();
        /// <summary>
        /// Keys are IPAddress.ToString output. Case-insensitive matching lets IPv6 hex digits match
        /// in either case.
        /// </summary>
        readonly ConcurrentDictionary<string, RateBucket> _rates =
            new ConcurrentDictionary<string, RateBucket>(StringComparer.OrdinalIgnoreCase);
        readonly ConcurrentDictionary<string, DenyEntry> _deny =
            new ConcurrentDictionary<string, DenyEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// HashSet is not thread-safe, so every access locks the set itself.
        /// </summary>
        readonly HashSet<string> _allowList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A per-second figure: the sustained check compares the one-minute count with this times
        /// 60, which is 3000 by default.
        /// </summary>
        public int RatePerSecondThreshold { get; set; } = 50;
        public int BurstThreshold { get; set; } = 200;
        public TimeSpan AutoBlockDuration { get; set; } = TimeSpan.FromMinutes(15);
        public int BroadcastStormThreshold { get; set; } = 200;

        Timer _sweep;
        bool _disposed;

        public FleetFirewallHardener()
        {
            try
            {
                _allowList.Add("127.0.0.1");
                _allowList.Add("::1");
                _allowList.Add("0.0.0.0");
            }
            catch { }
        }

        public void Start()
        {
            if (_sweep != null) return;
            // Sweeps every 20 seconds, first after 20 seconds. A second Start is ignored while the
            // timer exists.
            _sweep = new Timer(_ => SweepExpired(),
                               null,
                               TimeSpan.FromSeconds(20),
                               TimeSpan.FromSeconds(20));
        }

        /// <summary>
        /// Allows <paramref name="source"/> if it is on the allow-list
        /// (loopback, etc.) or stays below the configured rate thresholds;
        /// otherwise blocks it and returns the reason.
        /// </summary>
        public FleetFirewallVerdict Inspect(IPAddress source, int approxBytes = 0, bool isBroadcast = false)
        {
            // Every call is counted, including null sources, which are allowed without touching
            // rate state.
            Interlocked.Increment(ref _packetsInspected);
            if (source == null)
                return new FleetFirewallVerdict { Allowed = true };

            string key = source.ToString();

            // 1. Allow-list: loopback and explicitly allowed addresses.
            lock (_allowList)
            {
                if (_allowList.Contains(key))
                    return new FleetFirewallVerdict { Allowed = true };
            }

            // 2. Existing block entry?
            DenyEntry existing;
            // An expired entry not yet swept is ignored, and the source is rate-checked again.
            if (_deny.TryGetValue(key, out existing) && existing.UntilUtc > DateTime.UtcNow)
            {
                Interlocked.Increment(ref _packetsBlocked);
                return new FleetFirewallVerdict { Allowed = false, Reason = "deny-list (" + existing.Reason + ")" };
            }

            // 3. Rate limit.
            var bucket = _rates.GetOrAdd(key, _ => new RateBucket());
            // The current packet is counted before the checks, so with the default limit of 200
            // the 201st packet in one window trips the burst block. Once blocked, later packets
            // stop at the deny-list check and are no longer counted.
            bucket.Note(approxBytes, isBroadcast);

            // Checked only for broadcast packets and before the burst check, so a source over both
            // limits gets the broadcast-storm reason.
            if (isBroadcast && bucket.BroadcastsThisSecond > BroadcastStormThreshold)
            {
                Interlocked.Increment(ref _broadcastStormAlerts);
                Block(key, "broadcast storm", AutoBlockDuration);
                Interlocked.Increment(ref _packetsBlocked);
                return new FleetFirewallVerdict { Allowed = false, Reason = "broadcast storm" };
            }

            if (bucket.PacketsThisSecond > BurstThreshold)
            {
                Block(key, "burst rate >" + BurstThreshold + "/s", AutoBlockDuration);
                Interlocked.Increment(ref _packetsBlocked);
                return new FleetFirewallVerdict { Allowed = false, Reason = "burst rate" };
            }

            // Example with the default of 50: the 3001st packet in one minute window blocks, even
            // if no single second passed the burst limit.
            if (bucket.PacketsLastMinute > RatePerSecondThreshold * 60)
            {
                Block(key, "sustained rate", AutoBlockDuration);
                Interlocked.Increment(ref _packetsBlocked);
                return new FleetFirewallVerdict { Allowed = false, Reason = "sustained rate" };
            }

            return new FleetFirewallVerdict { Allowed = true };
        }

        /// <summary>
        /// Inspect checks the allow-list first, so the address is allowed at once, even if an old
        /// deny entry for it remains.
        /// </summary>
        public void AddAllow(IPAddress addr)
        {
            if (addr == null) return;
            lock (_allowList) { _allowList.Add(addr.ToString()); }
        }

        /// <summary>
        /// ipAddress is used as given, so it matches Inspect's keys only when written as
        /// IPAddress.ToString writes it, apart from case. For an allow-listed address, Block does
        /// nothing, but the alert is still counted and logged.
        /// </summary>
        public void NoteArpSpoofAlert(string ipAddress, string oldMac, string newMac)
        {
            if (string.IsNullOrEmpty(ipAddress)) return;
            Interlocked.Increment(ref _arpSpoofAlerts);
            Block(ipAddress, "ARP spoof " + oldMac + " -> " + newMac, AutoBlockDuration);
            try { Quarivio.Core.Logging.EventLogger.Instance.Warning("LanGuard", "ARP spoof on " + ipAddress + " (" + oldMac + " -> " + newMac + ")"); }
            catch { }
        }

        public class DenyEntry
        {
            public string IpAddress { get; set; }
            public string Reason { get; set; }
            public DateTime UntilUtc { get; set; }
        }

        /// <summary>
        /// Returns a copy of the unexpired entries, sorted with the latest expiry first.
        /// </summary>
        public List<DenyEntry> CurrentDenyList()
        {
            return _deny.Values.Where(e => e.UntilUtc > DateTime.UtcNow).OrderByDescending(e => e.UntilUtc).ToList();
        }

        /// <summary>
        /// The rate bucket stays, so a source still over a limit in the current window is blocked
        /// again on its next packet.
        /// </summary>
        public void Unblock(string ipAddress)
        {
            if (string.IsNullOrEmpty(ipAddress)) return;
            DenyEntry removed;
            _deny.TryRemove(ipAddress, out removed);
        }

        /// <summary>
        /// Any existing entry is overwritten, so a repeat block restarts the duration from now, and
        /// a shorter duration can cut an existing block short. A zero or negative duration stores
        /// an already-expired entry.
        /// </summary>
        public void Block(string ipAddress, string reason, TimeSpan duration)
        {
            if (string.IsNullOrEmpty(ipAddress)) return;
            lock (_allowList)
            {
                if (_allowList.Contains(ipAddress))
                    return; // explicitly exempted; never auto-block
            }
            var entry = new DenyEntry
            {
                IpAddress = ipAddress,
                Reason = reason,
                UntilUtc = DateTime.UtcNow + duration,
            };
            _deny[ipAddress] = entry;
            try { Quarivio.Core.Logging.EventLogger.Instance.Info("LanGuard", "blocked " + ipAddress + " - " + reason + " until " + entry.UntilUtc.ToLocalTime().ToString("HH:mm:ss")); }
            catch { }
        }

        /// <summary>
        /// Iterates over snapshot copies, so Inspect can keep adding entries meanwhile. Buckets
        /// idle for over five minutes are dropped, and a returning source starts with fresh counts.
        /// </summary>
        void SweepExpired()
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                foreach (var kv in _deny.ToArray())
                {
                    if (kv.Value.UntilUtc <= now)
                    {
                        DenyEntry removed;
                        _deny.TryRemove(kv.Key, out removed);
                    }
                }
                foreach (var kv in _rates.ToArray())
                {
                    if (now - kv.Value.LastSeenUtc > TimeSpan.FromMinutes(5))
                    {
                        RateBucket removed;
                        _rates.TryRemove(kv.Key, out removed);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Only stops the sweep. Inspect keeps working, and expired entries simply stay in the
        /// dictionary.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { _sweep?.Dispose(); } catch { }
            _sweep = null;
        }
    }

    /// <summary>Result of one Inspect() call.</summary>
    public class FleetFirewallVerdict
    {
        /// <summary>
        /// Reason is null when Allowed is true. Deny-list verdicts carry the stored reason, and
        /// fresh blocks carry a short label.
        /// </summary>
        public bool Allowed { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// Coalesces concurrent starts for the same caller operation. The first
    /// caller owns a bounded timeout and a single captured cancellation token;
    /// later callers share the exact same Task instance until it finishes.
    /// </summary>
    internal sealed class SingleFlightOperation<T> : IDisposable
    {
        readonly object _sync = new object();
        CancellationTokenSource _activeCancellation;
        /// <summary>
        /// Non-null only while a flight runs; RunOrJoin sets it under _sync, and CompleteAsync
        /// clears it.
        /// </summary>
        Task<T> _activeTask;
        bool _disposed;

        /// <summary>
        /// A joining caller gets the running task, and its own operation and timeout are ignored;
        /// started tells which case happened. After Dispose, both starting and joining throw.
        /// </summary>
        public Task<T> RunOrJoin(Func<CancellationToken, Task<T>> operation,
                                 TimeSpan timeout,
                                 out bool started)
        {
            if (operation == null) throw new ArgumentNullException("operation");
            if (timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException("timeout");

            TaskCompletionSource<T> completion;
            CancellationTokenSource cancellation;
            lock (_sync)
            {
                if (_disposed) throw new ObjectDisposedException("SingleFlightOperation");
                if (_activeTask != null)
                {
                    started = false;
                    return _activeTask;
                }
                // The timeout starts counting when the flight starts and acts only through the
                // token, so an operation that ignores its token runs past it.
                cancellation = new CancellationTokenSource(timeout);
                // RunContinuationsAsynchronously keeps awaiting callers' code from running inline
                // on the thread that completes the task.
                completion = new TaskCompletionSource<T>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _activeCancellation = cancellation;
                _activeTask = completion.Task;
                started = true;
            }
            // Started outside the lock: the operation runs on this thread up to its first await,
            // and joiners are not held on _sync meanwhile.
            _ = CompleteAsync(operation, cancellation, completion);
            return completion.Task;
        }

        /// <summary>
        /// Returns true whenever a flight is active, even if its token was already canceled. The
        /// ObjectDisposedException catch covers a race with CompleteAsync disposing the source.
        /// </summary>
        public bool CancelActive()
        {
            CancellationTokenSource cancellation;
            lock (_sync) cancellation = _activeCancellation;
            if (cancellation == null) return false;
            try { cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
            return true;
        }

        async Task CompleteAsync(Func<CancellationToken, Task<T>> operation,
                                 CancellationTokenSource cancellation,
                                 TaskCompletionSource<T> completion)
        {
            // An OperationCanceledException from the timeout, CancelActive or the operation itself
            // marks the shared task canceled. Other exceptions fault it, including a synchronous
            // throw or a null task.
            T result = default(T);
            Exception failure = null;
            bool canceled = false;
            try
            {
                var operationTask = operation(cancellation.Token);
                if (operationTask == null)
                    throw new InvalidOperationException("Single-flight operation returned no task.");
                result = await operationTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException) { canceled = true; }
            catch (Exception ex) { failure = ex; }
            finally
            {
                lock (_sync)
                {
                    // State is cleared before the task completes, so a continuation that calls
                    // RunOrJoin starts a new flight instead of joining the finished one. The
                    // reference check keeps this from clearing another flight's state.
                    if (ReferenceEquals(_activeTask, completion.Task))
                    {
                        _activeTask = null;
                        _activeCancellation = null;
                    }
                }
                try { cancellation.Dispose(); } catch { }
            }
            if (canceled) completion.TrySetCanceled();
            else if (failure != null) completion.TrySetException(failure);
            else completion.TrySetResult(result);
        }

        /// <summary>
        /// Cancels the running flight but leaves disposing its token source to CompleteAsync. The
        /// shared task still completes, as canceled if the operation honors the token.
        /// </summary>
        public void Dispose()
        {
            CancellationTokenSource cancellation;
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                cancellation = _activeCancellation;
            }
            try { cancellation?.Cancel(); } catch (ObjectDisposedException) { }
        }
    }
}
