/*
 * Owns the IPv4 UDP socket for the media plane. The constructor binds to an ephemeral port on all
 * interfaces, so LocalPort is known before Start. Start launches one background thread that
 * receives into a single reused 2048-byte buffer and hands each datagram to DatagramReceived, so
 * handlers must finish with the bytes before returning. The pinned peer is a volatile field that
 * MediaSession sets and its send paths read. Dispose stops the loop, closes the socket to end the
 * blocking receive, and waits briefly for the thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Quarivio.Core.Remote
{
    /// <summary>
    /// UDP socket for the media plane. Sends to any endpoint and remembers the
    /// peer address pinned via <see cref="SetPeer"/> for <see cref="SendToPinned"/>.
    /// Received datagrams are handed to <see cref="DatagramReceived"/> from a
    /// background thread.
    /// </summary>
    public sealed class MediaSocket : IDisposable
    {
        private readonly Socket _sock;
        private Thread _recvThread;
        private volatile bool _running;
        /// <summary>
        /// Volatile, so a peer pinned or cleared on one thread is seen by the timer and receive
        /// threads.
        /// </summary>
        private volatile IPEndPoint _pinned;

        public int LocalPort { get; }
        public event Action<byte[], int, IPEndPoint> DatagramReceived;

        public MediaSocket()
        {
            _sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try { _sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 1 << 20); } catch { }
            try { _sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, 1 << 20); } catch { }
            try { _sock.DontFragment = true; } catch { }   // fragmentation is done above this layer
            _sock.Bind(new IPEndPoint(IPAddress.Any, 0));
            LocalPort = ((IPEndPoint)_sock.LocalEndPoint).Port;
        }

        public void Start()
        {
            // A second call, such as DiscoverReflexive after Start, returns without creating
            // another thread.
            if (_running) return;
            _running = true;
            _recvThread = new Thread(RecvLoop) { IsBackground = true, Name = "DxMediaRecv" };
            _recvThread.Start();
        }

        public void SetPeer(IPEndPoint pinned) { _pinned = pinned; }
        public IPEndPoint PinnedPeer { get { return _pinned; } }

        /// <summary>
        /// Send errors are logged with throttling and swallowed, so callers never see them.
        /// </summary>
        public void SendTo(byte[] buf, int len, IPEndPoint ep)
        {
            if (buf == null || len <= 0 || ep == null) return;
            try { _sock.SendTo(buf, 0, len, SocketFlags.None, ep); }
            catch (Exception ex) { RemoteDiag.WarnThrottled("Media", "send", "media send failed: " + ex.Message, 5); }
        }

        public void SendToPinned(byte[] buf, int len)
        {
            IPEndPoint p = _pinned;
            if (p != null) SendTo(buf, len, p);
        }

        private void RecvLoop()
        {
            // Reused for every receive. The handler gets this same array plus the byte count.
            byte[] buf = new byte[2048];   // ≥ 1166 payload + 14 hdr + seal overhead
            EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            while (_running)
            {
                try
                {
                    int n = _sock.ReceiveFrom(buf, 0, buf.Length, SocketFlags.None, ref remote);
                    if (n <= 0) continue;
                    Action<byte[], int, IPEndPoint> h = DatagramReceived;
                    if (h != null)
                    {
                        try { h(buf, n, (IPEndPoint)remote); }
                        catch (Exception hex) { RemoteDiag.WarnThrottled("Media", "recvhandler", "media recv handler failed: " + hex.Message, 5); }
                    }
                }
                catch (SocketException)
                {
                    // While running, socket errors are skipped and receiving continues. After
                    // Dispose clears _running, the error caused by closing ends the loop.
                    if (!_running) break;
                }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex)
                {
                    if (!_running) break;
                    RemoteDiag.WarnThrottled("Media", "recv", "media recv failed: " + ex.Message, 5);
                }
            }
        }

        public void Dispose()
        {
            _running = false;
            // Closing unblocks ReceiveFrom, and the join then waits at most 500 ms.
            try { _sock.Close(); } catch { }
            try { _recvThread?.Join(500); } catch { }
            _recvThread = null;
        }
    }
}
