/*
 * Opens TCP listeners as decoys, one per supplied decoy up to a cap, and reports each inbound
 * connection as either a hit or a probe. Start binds each listener, records which decoy owns the
 * bound port, and hands the listener to a background accept loop. Each accepted client is handled
 * on its own task, which waits a short window for the first bytes, classifies the touch, bumps an
 * interlocked counter, logs, and raises the matching event. The counters and the port-to-decoy map
 * are shared by all these tasks, and Dispose cancels the token and stops the listeners, which ends
 * the accept loops.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Quarivio.Core.Protection
{
    /// <summary>
    /// Decoy responder that binds real listeners on decoy ports (or an explicit
    /// list). Each listener accepts a connection, waits briefly for the first
    /// bytes, and closes.
    ///
    /// A peer that sends data is counted as a hit and raises HitObserved; a
    /// connect-only peer is counted as a probe and raises ProbeObserved.
    ///
    /// RespondersEnabled reports whether both the DistributedDeceptionEnabled and
    /// DeceptionRespondersEnabled settings are true.
    /// </summary>
    public sealed class TcpDecoyResponder : IDisposable
    {
        // Default decoy ports: 4899 → Radmin-ish, 5901 → generic vnc, 8181 → weird HTTP, 2323 → legacy telnet
        private static readonly int[] DefaultDecoyPorts = { 4899, 5901, 8181, 2323 };
        /// <summary>
        /// Classification window: a connection that has sent nothing after 1500 ms is treated as
        /// connect-only.
        /// </summary>
        private const int FirstBytesWaitMs = 1500;
        /// <summary>
        /// Caps how many decoys get a listener; decoys beyond the eighth are ignored by Start.
        /// </summary>
        private const int MaxTrackedListeners = 8;

        private readonly List<TcpListener> _listeners = new List<TcpListener>();
        private readonly ConcurrentDictionary<int, Decoy> _portToDecoy =
            new ConcurrentDictionary<int, Decoy>();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private bool _started;
        private long _probesObserved;
        private long _hitsObserved;

        // Probe = connection that sent no bytes within the wait window
        public long ProbesObserved => Interlocked.Read(ref _probesObserved);
        public long HitsObserved => Interlocked.Read(ref _hitsObserved);

        public event EventHandler<DecoyTouch> ProbeObserved;
        public event EventHandler<DecoyTouch> HitObserved;

        public IReadOnlyList<int> BoundPorts
        {
            get
            {
                lock (_listeners)
                {
                    // Builds the list under the lock so callers get a snapshot that a concurrent
                    // Dispose clearing the list cannot disturb.
                    return _listeners.Select(l => ((IPEndPoint)l.LocalEndpoint).Port).ToList();
                }
            }
        }

        public static bool RespondersEnabled
        {
            get
            {
                try
                {
                    // Any exception while reading settings is treated as disabled.
                    return QuarivioSettings.Current.DistributedDeceptionEnabled
                        && QuarivioSettings.Current.DeceptionRespondersEnabled;
                }
                catch { return false; }
            }
        }

        public void Start(IReadOnlyList<Decoy> decoys, IReadOnlyList<int> ports = null)
        {
            // Start runs at most once per instance; a null or empty decoy list returns before the
            // flag is set, so a later call can still start it.
            if (_started || decoys == null || decoys.Count == 0) return;
            _started = true;

            for (int i = 0; i < decoys.Count && i < MaxTrackedListeners; i++)
            {
                // Explicit ports are matched to decoys by index; when the list is shorter or
                // absent the defaults cycle, so with ten decoys and no ports, i = 4 asks for 4899
                // again, and if that port is still held the bind lands in the catch and that decoy
                // is skipped.
                int port = (ports != null && i < ports.Count) ? ports[i] : DefaultDecoyPorts[i % DefaultDecoyPorts.Length];
                TcpListener listener;
                try
                {
                    listener = new TcpListener(IPAddress.Any, port);
                    listener.Start();
                }
                catch
                {
                    continue; // port in use / no admin; skip silently
                }

                // Uses the port actually bound rather than the one requested, so a requested port
                // of 0 is recorded as the port the OS picked.
                int boundPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                _portToDecoy[boundPort] = decoys[i];
                lock (_listeners) _listeners.Add(listener);

                TcpListener listenerRef = listener;
                _ = Task.Run(() => AcceptLoopAsync(listenerRef, boundPort, _cts.Token));
            }
            Log("responder started on ports [" + string.Join(",", BoundPorts) + "]");
        }

        private async Task AcceptLoopAsync(TcpListener listener, int port, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch
                {
                    // Stopping the listener in Dispose makes the pending accept throw, which is
                    // how this loop exits; any other accept failure also ends it for good.
                    break;
                }
                // Each client runs on its own task so a silent peer waiting out the window does
                // not hold up the next accept.
                _ = Task.Run(() => HandleClientAsync(client, port, ct));
            }
        }

        private async Task HandleClientAsync(TcpClient client, int port, CancellationToken ct)
        {
            using (client)
            {
                string remoteIp = "";
                try { remoteIp = (client.Client.RemoteEndPoint as IPEndPoint)?.Address?.ToString() ?? ""; } catch { }

                Decoy decoy;
                // If the map has been cleared by Dispose the lookup fails and the touch falls back
                // to an id of "port:" plus the port number.
                _portToDecoy.TryGetValue(port, out decoy);

                var touch = new DecoyTouch
                {
                    DecoyId = decoy?.Id ?? ("port:" + port),
                    Port = port,
                    SourceHost = remoteIp,
                    At = DateTimeOffset.UtcNow
                };

                bool spoke = false;
                try
                {
                    var stream = client.GetStream();
                    var buf = new byte[256];
                    // Reads up to 256 bytes, though only the first 64 are kept in FirstBytes.
                    var readTask = stream.ReadAsync(buf, 0, buf.Length, ct);
                    var waitTask = await Task.WhenAny(readTask, Task.Delay(FirstBytesWaitMs, ct)).ConfigureAwait(false);
                    // A cancelled read throws on Result, lands in the catch below, and the touch
                    // is counted as a probe.
                    if (waitTask == readTask && !readTask.IsFaulted && readTask.Result > 0)
                    {
                        spoke = true;
                        touch.FirstBytes = buf.Take(Math.Min(readTask.Result, 64)).ToArray();
                    }
                    else if (waitTask != readTask)
                    {
                        // The abandoned read faults once the client is disposed; this continuation
                        // observes its exception so it does not go unobserved.
                        _ = readTask.ContinueWith(t => { _ = t.Exception; }, TaskScheduler.Default);
                    }
                }
                catch { }

                if (spoke)
                {
                    Interlocked.Increment(ref _hitsObserved);
                    Log($"HIT port {port} from {remoteIp} ({touch.FirstBytes?.Length ?? 0} bytes)");
                    // Events fire on thread-pool threads, and exceptions from subscribers are
                    // swallowed so they cannot affect counting or the connection close.
                    try { HitObserved?.Invoke(this, touch); } catch { }
                }
                else
                {
                    Interlocked.Increment(ref _probesObserved);
                    Log($"probe port {port} from {remoteIp} (connect-only)");
                    try { ProbeObserved?.Invoke(this, touch); } catch { }
                }
            }
        }

        public void Dispose()
        {
            try { _cts.Cancel(); } catch { }
            lock (_listeners)
            {
                foreach (var l in _listeners)
                {
                    try { l.Stop(); } catch { }
                }
                _listeners.Clear();
            }
            _portToDecoy.Clear();
            try { _cts.Dispose(); } catch { }
        }

        private static void Log(string msg)
        {
            try { Logging.EventLogger.Instance.Info("Decoy", msg); } catch { }
        }
    }

    /// <summary>
    /// Data for one connection to a decoy port, passed to both events; FirstBytes stays null for
    /// probes.
    /// </summary>
    public sealed class DecoyTouch
    {
        public string DecoyId { get; set; }
        public int Port { get; set; }
        public string SourceHost { get; set; }
        public byte[] FirstBytes { get; set; }
        public DateTimeOffset At { get; set; }
    }
}
