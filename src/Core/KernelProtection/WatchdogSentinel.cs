/*
 * Both ends of the watchdog live here, and TryRunSentinelHost picks the child end at process
 * start. On the parent side, Start runs SuperviseAsync on the thread pool, which loops over
 * sessions: each RunChildSessionAsync call makes a fresh secret and pipe, launches a child,
 * completes the handshake and answers heartbeats until a frame fails, times out or is answered
 * CLEAN. A lost session is followed by a growing delay and a new child. _stopping, set by Stop, is
 * the one signal both the loop and each heartbeat reply read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Logging;

namespace Quarivio.Core.KernelProtection
{
    /// <summary>
    /// Mutual watchdog between the running app (parent) and a child copy of the same executable
    /// started in sentinel mode. They talk over a per-parent named pipe with the signed frames of
    /// <see cref="WatchdogIpcProtocol"/>: the child sends HELLO and then a HEARTBEAT every second;
    /// the parent answers WELCOME and ALIVE, or CLEAN when it is stopping on purpose. The parent
    /// starts a new child when the child dies; the child relaunches the app to the tray when the
    /// parent dies without a CLEAN answer. The shared secret reaches the child on its standard
    /// input, never on the command line.
    /// </summary>
    public sealed class WatchdogSentinel : IDisposable
    {
        /// <summary>
        /// First argument of the child process: sentinel parentPid pipeName.
        /// </summary>
        internal const string SentinelArgument = "--sentinel";

        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// How long either side waits for one heartbeat or answer frame before the read or write
        /// fails; also how long the child waits for the parent to exit afterwards.
        /// </summary>
        private static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Bounds the connect, each handshake frame and every parent-side write, answers included.
        /// </summary>
        private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Stop waits up to this twice, so it can block about six seconds; the parent also gives a
        /// child answered CLEAN this long to exit.
        /// </summary>
        private static readonly TimeSpan StopGrace = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan MaxReviveBackoff = TimeSpan.FromSeconds(60);

        private readonly object _lock = new object();
        private CancellationTokenSource _cts;
        private Task _supervisor;
        private volatile bool _running;
        /// <summary>
        /// Set by Stop and read without the lock by the supervisor loop and each heartbeat reply;
        /// volatile so those reads see it promptly.
        /// </summary>
        private volatile bool _stopping;
        private bool _disposed;
        private int _reviveCount;

        public bool IsRunning => _running;

        public void Start()
        {
            lock (_lock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(WatchdogSentinel));
                if (_running) return;
                // Without the executable path no child copy can be launched, so Start logs and
                // returns with _running still false.
                if (string.IsNullOrEmpty(Environment.ProcessPath))
                {
                    try { EventLogger.Instance.Warning("Watchdog", "Start failed: the executable path is unknown"); } catch { }
                    return;
                }
                // A previous Stop leaves this true; without the reset the new supervisor would
                // exit at once.
                _stopping = false;
                _cts = new CancellationTokenSource();
                CancellationToken token = _cts.Token;
                _supervisor = Task.Run(() => SuperviseAsync(token));
                _running = true;
            }
            try { EventLogger.Instance.Info("Watchdog", "Armed"); } catch { }
        }

        /// <summary>
        /// Answers the child's next heartbeat with CLEAN so it exits without relaunching the app,
        /// then ends supervision. Waits at most StopGrace for that exchange.
        /// </summary>
        public void Stop()
        {
            Task supervisor;
            CancellationTokenSource cts;
            lock (_lock)
            {
                if (!_running) return;
                _stopping = true;
                supervisor = _supervisor;
                cts = _cts;
            }
            // The first wait lets the session reply CLEAN to the next heartbeat, which normally
            // arrives within a second, and the loop then ends on _stopping.
            try { supervisor?.Wait(StopGrace); } catch { }
            // Cancelling matters only when no heartbeat came in time; it aborts the pending
            // connect, read or backoff delay.
            try { cts?.Cancel(); } catch { }
            try { supervisor?.Wait(StopGrace); } catch { }
            lock (_lock)
            {
                _running = false;
                _supervisor = null;
                _cts = null;
            }
            try { cts?.Dispose(); } catch { }
            try { EventLogger.Instance.Info("Watchdog", "Disarmed"); } catch { }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
            }
            Stop();
        }

        private async Task SuperviseAsync(CancellationToken token)
        {
            int failuresInRow = 0;
            while (!token.IsCancellationRequested && !_stopping)
            {
                bool sessionEstablished = false;
                try
                {
                    // The session returns only on the CLEAN path, after which _stopping ends the
                    // loop; any other end is an exception, so failuresInRow grows with each lost
                    // child.
                    sessionEstablished = await RunChildSessionAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Only a cancellation caused by Stop ends supervision this way; any other
                    // exception, handshake timeouts included, is logged and treated as a lost
                    // child.
                    break;
                }
                catch (Exception ex)
                {
                    try { EventLogger.Instance.Warning("Watchdog", "Sentinel session ended: " + ex.GetBaseException().Message); } catch { }
                }
                if (token.IsCancellationRequested || _stopping) break;

                failuresInRow = sessionEstablished ? 0 : failuresInRow + 1;
                int revived = Interlocked.Increment(ref _reviveCount);
                try { EventLogger.Instance.Warning("Watchdog", "Sentinel child lost; starting a new one (revival " + revived + ")"); } catch { }
                // Repeated failures to even complete a handshake back off up to a minute.
                double seconds = Math.Min(MaxReviveBackoff.TotalSeconds, Math.Pow(2, Math.Min(failuresInRow, 6)));
                // Example: failuresInRow 1 waits 2 s, 3 waits 8 s, and 6 or more gives 64 s capped
                // to 60; the token lets Stop cut the wait short.
                try { await Task.Delay(TimeSpan.FromSeconds(seconds), token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Starts one child and serves it until it goes away or a CLEAN answer is sent. Returns
        /// whether the handshake completed; throws when the child is lost.
        /// </summary>
        private async Task<bool> RunChildSessionAsync(CancellationToken token)
        {
            int parentPid = Environment.ProcessId;
            // Each session gets its own secret and pipe name, and the secret is zeroed in finally
            // however the session ends.
            byte[] secret = WatchdogIpcProtocol.CreateSecret();
            string pipeName = WatchdogIpcProtocol.CreatePipeName(parentPid);
            bool established = false;
            Process child = null;
            try
            {
                // One instance, restricted to the current user; it is created before the child
                // starts so the child's connect finds the pipe.
                using (var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly))
                {
                    child = StartChild(parentPid, pipeName, secret);
                    using (var connect = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        connect.CancelAfter(HandshakeTimeout);
                        // The filter tells the connect limit apart from Stop: the first becomes a
                        // TimeoutException, the second propagates as cancellation and ends
                        // supervision.
                        try { await server.WaitForConnectionAsync(connect.Token).ConfigureAwait(false); }
                        catch (OperationCanceledException) when (!token.IsCancellationRequested)
                        {
                            throw new TimeoutException("the sentinel child did not connect");
                        }
                    }

                    string hello = await WatchdogIpcProtocol.ReadFrameAsync(server, HandshakeTimeout, token).ConfigureAwait(false);
                    string clientNonce;
                    if (!WatchdogIpcProtocol.TryValidateHello(hello, secret, parentPid, child.Id, out clientNonce))
                        throw new InvalidDataException("the sentinel HELLO failed validation");
                    string serverNonce = WatchdogIpcProtocol.CreateNonce();
                    await WatchdogIpcProtocol.WriteFrameAsync(server,
                        WatchdogIpcProtocol.CreateWelcome(secret, parentPid, child.Id, clientNonce, serverNonce),
                        HandshakeTimeout, token).ConfigureAwait(false);
                    established = true;

                    // The parent counts exchanges from 1 on its own and passes its count to
                    // TryValidateHeartbeat with each frame.
                    long sequence = 0;
                    while (true)
                    {
                        string frame = await WatchdogIpcProtocol.ReadFrameAsync(server, HeartbeatTimeout, token).ConfigureAwait(false);
                        sequence++;
                        if (!WatchdogIpcProtocol.TryValidateHeartbeat(frame, secret, parentPid, child.Id,
                                clientNonce, serverNonce, sequence))
                            throw new InvalidDataException("a sentinel heartbeat failed validation");
                        // _stopping is read once per heartbeat, so the answer sent and the return
                        // below agree.
                        bool clean = _stopping;
                        await WatchdogIpcProtocol.WriteFrameAsync(server,
                            WatchdogIpcProtocol.CreateResponse(clean, secret, parentPid, child.Id, clientNonce, serverNonce, sequence),
                            HandshakeTimeout, token).ConfigureAwait(false);
                        if (clean)
                        {
                            // On CLEAN the child exits by itself; the finally still kills it if it
                            // is running after this wait.
                            try { child.WaitForExit((int)StopGrace.TotalMilliseconds); } catch { }
                            return true;
                        }
                    }
                }
            }
            catch
            {
                // A child that never completed the handshake is killed so it does not outlive the
                // failed session; an established one notices the closed pipe, finds the parent
                // alive and exits with 0.
                if (!established && child != null)
                    TryKill(child);
                throw;
            }
            finally
            {
                WatchdogIpcProtocol.ZeroSecret(secret);
                // On a stop, whichever way the session ended, a child still running is killed.
                if (_stopping && child != null)
                    TryKill(child);
                try { child?.Dispose(); } catch { }
            }
        }

        private static Process StartChild(int parentPid, string pipeName, byte[] secret)
        {
            // The child is this same executable, started without a shell or window and with
            // standard input redirected for the secret.
            var startInfo = new ProcessStartInfo(Environment.ProcessPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                WorkingDirectory = Path.GetDirectoryName(Environment.ProcessPath)
            };
            // The three arguments in this order are exactly what RunChildAsync requires; any other
            // count makes the child exit with 2.
            startInfo.ArgumentList.Add(SentinelArgument);
            startInfo.ArgumentList.Add(parentPid.ToString(System.Globalization.CultureInfo.InvariantCulture));
            startInfo.ArgumentList.Add(pipeName);
            Process child = Process.Start(startInfo) ?? throw new InvalidOperationException("the sentinel child did not start");
            try
            {
                // The secret goes as one line, which ReadSecretLine reads up to the newline, at
                // most 128 characters.
                child.StandardInput.WriteLine(WatchdogIpcProtocol.EncodeSecret(secret));
                child.StandardInput.Flush();
                // Closing standard input gives the child end of file, so its read ends even if no
                // newline arrived.
                child.StandardInput.Close();
            }
            catch
            {
                TryKill(child);
                child.Dispose();
                throw;
            }
            return child;
        }

        private static void TryKill(Process process)
        {
            try { if (!process.HasExited) process.Kill(); } catch { }
        }

        // ---- Child side ------------------------------------------------------------------

        /// <summary>
        /// Entry point for the child process. Returns false, doing nothing, unless args start with
        /// the sentinel argument; otherwise runs the child until the parent says CLEAN or goes
        /// away, and gives the process exit code: 0 ended, 2 rejected start, 3 parent relaunched.
        /// </summary>
        public static bool TryRunSentinelHost(string[] args, out int exitCode)
        {
            exitCode = 0;
            // Ordinal, exact match on the first argument; on false, exitCode is 0 and nothing else
            // has run.
            if (args == null || args.Length == 0 || !string.Equals(args[0], SentinelArgument, StringComparison.Ordinal))
                return false;
            try
            {
                exitCode = RunChildAsync(args).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                try { EventLogger.Instance.Warning("Watchdog", "Sentinel child failed: " + ex.GetBaseException().Message); } catch { }
                exitCode = 2;
            }
            return true;
        }

        private static async Task<int> RunChildAsync(string[] args)
        {
            int parentPid;
            // NumberStyles.None rejects signs, spaces and separators, so only plain digits parse;
            // IsValidPipeName checks the name against the parsed pid.
            if (args.Length != 3 ||
                !int.TryParse(args[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out parentPid) ||
                parentPid <= 0 || !WatchdogIpcProtocol.IsValidPipeName(args[2], parentPid))
                return 2;

            byte[] secret;
            // Standard input is read before anything else; a line that does not decode ends the
            // child with 2.
            if (!WatchdogIpcProtocol.TryDecodeSecret(ReadSecretLine(), out secret))
                return 2;

            Process parent = null;
            try
            {
                // The handle is opened now, so HasExited later refers to this process even if its
                // pid is reused. Only a parent running this same executable is watched.
                parent = Process.GetProcessById(parentPid);
                // MainModule throws when the parent's modules cannot be read; that escapes to
                // TryRunSentinelHost, which gives 2.
                string parentPath = parent.MainModule?.FileName;
                // Full paths are compared ignoring case, so a parent started from a different copy
                // of the executable is refused.
                if (parent.HasExited || string.IsNullOrEmpty(parentPath) ||
                    !string.Equals(Path.GetFullPath(parentPath), Path.GetFullPath(Environment.ProcessPath ?? string.Empty), StringComparison.OrdinalIgnoreCase))
                    return 2;

                int childPid = Environment.ProcessId;
                using (var client = new NamedPipeClientStream(".", args[2], PipeDirection.InOut,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly))
                {
                    try
                    {
                        // The connect has its own 15-second limit; a timeout lands in the catch
                        // below and goes on to the parent check.
                        using (var connect = new CancellationTokenSource(HandshakeTimeout))
                            await client.ConnectAsync(connect.Token).ConfigureAwait(false);

                        string clientNonce = WatchdogIpcProtocol.CreateNonce();
                        await WatchdogIpcProtocol.WriteFrameAsync(client,
                            WatchdogIpcProtocol.CreateHello(secret, parentPid, childPid, clientNonce),
                            HandshakeTimeout, CancellationToken.None).ConfigureAwait(false);
                        string welcome = await WatchdogIpcProtocol.ReadFrameAsync(client, HandshakeTimeout, CancellationToken.None).ConfigureAwait(false);
                        // A WELCOME that fails validation ends the child with 2 and skips the
                        // parent check.
                        string serverNonce;
                        if (!WatchdogIpcProtocol.TryValidateWelcome(welcome, secret, parentPid, childPid, clientNonce, out serverNonce))
                            return 2;

                        long sequence = 0;
                        while (true)
                        {
                            await Task.Delay(HeartbeatInterval).ConfigureAwait(false);
                            sequence++;
                            await WatchdogIpcProtocol.WriteFrameAsync(client,
                                WatchdogIpcProtocol.CreateHeartbeat(secret, parentPid, childPid, clientNonce, serverNonce, sequence),
                                HeartbeatTimeout, CancellationToken.None).ConfigureAwait(false);
                            string response = await WatchdogIpcProtocol.ReadFrameAsync(client, HeartbeatTimeout, CancellationToken.None).ConfigureAwait(false);
                            // An answer that fails validation is treated like a lost pipe and goes
                            // on to the parent check.
                            bool clean;
                            if (!WatchdogIpcProtocol.TryValidateResponse(response, secret, parentPid, childPid,
                                    clientNonce, serverNonce, sequence, out clean))
                                break;
                            if (clean) return 0;
                        }
                    }
                    catch (Exception)
                    {
                        // A broken pipe or a timeout falls through to the parent check below.
                    }
                }

                // The session ended without CLEAN. Only a parent that is gone is relaunched; a
                // live parent starts its own new child.
                bool parentGone;
                // A parent that exits within 10 seconds counts as gone; if the wait throws, the
                // parent is treated as alive.
                try { parentGone = parent.WaitForExit((int)HeartbeatTimeout.TotalMilliseconds); } catch { parentGone = false; }
                // A live parent's supervisor starts its own new child, so this one just exits.
                if (!parentGone) return 0;
                return RelaunchParent(parentPath) ? 3 : 2;
            }
            finally
            {
                WatchdogIpcProtocol.ZeroSecret(secret);
                try { parent?.Dispose(); } catch { }
            }
        }

        private static bool RelaunchParent(string executable)
        {
            try
            {
                // Starts the path read from the parent's main module, which matched this process's
                // own path at startup.
                var startInfo = new ProcessStartInfo(executable)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(executable)
                };
                startInfo.ArgumentList.Add(StartupEnforcer.TrayLaunchArgument);
                using (Process.Start(startInfo)) { }
                try { EventLogger.Instance.Warning("Watchdog", "Quarivio ended without a clean shutdown; relaunched it to the tray"); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { EventLogger.Instance.Warning("Watchdog", "Relaunch failed: " + ex.GetBaseException().Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Reads one bounded line from standard input, where the parent writes the secret.
        /// </summary>
        private static string ReadSecretLine()
        {
            using (Stream input = Console.OpenStandardInput())
            {
                var line = new StringBuilder();
                var buffer = new byte[1];
                // A line longer than 128 characters is cut at 128 and handed on as is; reading one
                // byte at a time consumes nothing after the newline.
                while (line.Length < 128 && input.Read(buffer, 0, 1) == 1)
                {
                    char c = (char)buffer[0];
                    if (c == '\n') break;
                    if (c != '\r') line.Append(c);
                }
                return line.ToString();
            }
        }
    }
}
