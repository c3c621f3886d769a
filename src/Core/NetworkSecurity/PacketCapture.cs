/*
 * Captures IPv4 traffic by binding a raw socket to one local address, turning on receive-all
 * through IOControl, and reading it on a long-running background task. Each datagram is copied out
 * of a shared receive buffer, decoded by ParseIpPacket into a CapturedPacket, checked against the
 * optional protocol, port and address filters, and added to a bounded queue that drops its oldest
 * entries. The task then updates Interlocked counters and raises PacketCaptured on the capture
 * thread. Start must succeed before anything is captured. Stop cancels the token, tears down the
 * socket so a pending receive ends, and waits up to three seconds for the task. Filters, counters
 * and the queue are shared between caller threads and the capture thread without a lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Quarivio.Core.NetworkSecurity
{
    public class PacketCapture : IDisposable
    {
        /// <summary>
        /// Winsock control code passed to IOControl, with RCVALL_ON or RCVALL_OFF as its input. The
        /// literal is larger than int.MaxValue, so an unchecked cast is needed to keep its bit
        /// pattern in an int.
        /// </summary>
        private const int SIO_RCVALL = unchecked((int)0x98000001);
        private const int RCVALL_ON = 1;
        private const int RCVALL_OFF = 0;
        /// <summary>
        /// 65536 bytes is enough for the largest possible IPv4 datagram, whose 16-bit total length
        /// is at most 65535.
        /// </summary>
        private const int DefaultBufferSize = 65536;
        private const int DefaultMaxPackets = 10000;

        private readonly object _lock = new object();
        private Socket _rawSocket;
        private readonly ConcurrentQueue<CapturedPacket> _packetBuffer;
        private CancellationTokenSource _cancellationSource;
        private Task _captureTask;
        private bool _isCapturing;
        private bool _disposed;
        /// <summary>
        /// Queue cap. It falls back to DefaultMaxPackets when the constructor is given a value of
        /// zero or less.
        /// </summary>
        private int _maxBufferPackets;
        /// <summary>
        /// Tracks the queue size with Interlocked next to the ConcurrentQueue, so
        /// BufferedPacketCount and the trimming loop can read it without enumerating the queue.
        /// </summary>
        private int _currentBufferCount;
        private long _totalPacketsCaptured;
        private long _totalBytesCaptured;
        private long _tcpPackets;
        private long _udpPackets;
        private long _icmpPackets;
        private long _otherPackets;

        public event EventHandler<PacketCapturedEventArgs> PacketCaptured;

        public bool IsCapturing { get { return _isCapturing; } }
        public long TotalPacketsCaptured { get { return _totalPacketsCaptured; } }
        public long TotalBytesCaptured { get { return _totalBytesCaptured; } }
        public long TcpPackets { get { return _tcpPackets; } }
        public long UdpPackets { get { return _udpPackets; } }
        public long IcmpPackets { get { return _icmpPackets; } }
        public long OtherPackets { get { return _otherPackets; } }
        /// <summary>
        /// Null until the first successful Start; Stop does not clear it.
        /// </summary>
        public string BoundInterface { get { return _boundIp; } }
        public int BufferedPacketCount { get { return _currentBufferCount; } }
        /// <summary>
        /// Set only when a SocketException with AccessDenied occurs during Start, and never reset
        /// to false afterwards.
        /// </summary>
        public bool RequiresElevation { get; private set; }

        private string _boundIp;
        private string _filterProtocol;
        private int _filterPort;
        private string _filterIp;
        /// <summary>
        /// Each filter has its own flag, and the flag decides whether the filter applies. The Set
        /// methods write these fields from the caller's thread while the capture loop reads them,
        /// so a change applies to packets read after it becomes visible.
        /// </summary>
        private bool _hasProtocolFilter;
        private bool _hasPortFilter;
        private bool _hasIpFilter;

        public PacketCapture()
        {
            _packetBuffer = new ConcurrentQueue<CapturedPacket>();
            _maxBufferPackets = DefaultMaxPackets;
        }

        public PacketCapture(int maxBufferPackets)
        {
            _packetBuffer = new ConcurrentQueue<CapturedPacket>();
            _maxBufferPackets = maxBufferPackets > 0 ? maxBufferPackets : DefaultMaxPackets;
        }

        /// <summary>
        /// Returns false if a capture is already running, if the address is null or empty, or if
        /// any setup step throws. An unparsable address throws from IPAddress.Parse and is handled
        /// by the general catch, which also tears the socket down.
        /// </summary>
        public bool Start(string interfaceIp)
        {
            if (_isCapturing) return false;
            if (string.IsNullOrEmpty(interfaceIp)) return false;

            try
            {
                _rawSocket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.IP);
                _rawSocket.Bind(new IPEndPoint(IPAddress.Parse(interfaceIp), 0));
                _rawSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AcceptConnection, true);

                // BitConverter writes the int 1 as four bytes in machine byte order, which is the
                // input IOControl expects here; outValue receives the four-byte reply.
                byte[] inValue = BitConverter.GetBytes(RCVALL_ON);
                byte[] outValue = new byte[4];
                _rawSocket.IOControl(SIO_RCVALL, inValue, outValue);

                // 262144 bytes (256 KiB) of kernel receive buffer absorbs bursts between reads.
                _rawSocket.ReceiveBufferSize = 262144;
                _boundIp = interfaceIp;
                _cancellationSource = new CancellationTokenSource();
                // The flag is set before the task starts so the loop condition holds on its first
                // check.
                _isCapturing = true;

                // LongRunning asks for a dedicated thread because the loop blocks for the life of
                // the capture. Passing the token also keeps the task from starting if cancellation
                // comes first.
                _captureTask = Task.Factory.StartNew(() =>
                {
                    CaptureLoop(_cancellationSource.Token);
                }, _cancellationSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

                return true;
            }
            catch (SocketException ex)
            {
                // Only access-denied is recorded, so callers can tell that the failure needs
                // elevated rights; every other failure just returns false.
                if (ex.SocketErrorCode == SocketError.AccessDenied)
                {
                    RequiresElevation = true;
                }
                CleanupSocket();
                return false;
            }
            catch (Exception)
            {
                CleanupSocket();
                return false;
            }
        }

        /// <summary>
        /// The order matters: the flag and the token stop the loop from starting new iterations,
        /// and closing the socket makes any pending Poll or Receive fail so the loop exits. The
        /// wait is bounded at three seconds, so Stop can return while the task is still finishing.
        /// The token source is disposed only after that wait.
        /// </summary>
        public void Stop()
        {
            if (!_isCapturing) return;
            _isCapturing = false;

            if (_cancellationSource != null)
            {
                _cancellationSource.Cancel();
            }

            CleanupSocket();

            if (_captureTask != null)
            {
                try { _captureTask.Wait(TimeSpan.FromSeconds(3)); }
                catch (AggregateException) { }
                catch (Exception) { }
            }

            if (_cancellationSource != null)
            {
                _cancellationSource.Dispose();
                _cancellationSource = null;
            }
        }

        private void CaptureLoop(CancellationToken token)
        {
            // One receive buffer is reused for every read, which is why each datagram is copied
            // into its own array before parsing.
            byte[] buffer = new byte[DefaultBufferSize];

            while (!token.IsCancellationRequested && _isCapturing)
            {
                try
                {
                    if (_rawSocket == null || !_rawSocket.IsBound) break;

                    // Poll waits 500000 microseconds (0.5 s), so an idle loop checks cancellation
                    // and the flag about twice a second instead of blocking in Receive.
                    if (!_rawSocket.Poll(500000, SelectMode.SelectRead)) continue;

                    int bytesRead = _rawSocket.Receive(buffer, 0, buffer.Length, SocketFlags.None);
                    if (bytesRead <= 0) continue;

                    byte[] packetData = new byte[bytesRead];
                    Array.Copy(buffer, packetData, bytesRead);

                    // Steps run in this order: parse, filter, enqueue, count, notify. The counters
                    // therefore include only packets that passed the filters. The byte total adds
                    // bytesRead, which includes the IP header.
                    CapturedPacket parsed = ParseIpPacket(packetData);
                    if (parsed == null) continue;

                    if (!PassesFilter(parsed)) continue;

                    EnqueuePacket(parsed);

                    Interlocked.Increment(ref _totalPacketsCaptured);
                    Interlocked.Add(ref _totalBytesCaptured, bytesRead);
                    UpdateProtocolStats(parsed.Protocol);

                    // Handlers run on the capture thread. An exception from a handler lands in the
                    // general catch below and the loop continues unless cancellation has been
                    // requested.
                    OnPacketCaptured(parsed);
                }
                catch (SocketException)
                {
                    if (token.IsCancellationRequested) break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception)
                {
                    if (token.IsCancellationRequested) break;
                }
            }
        }

        /// <summary>
        /// Decodes an IPv4 header from a raw datagram, plus TCP or UDP ports and payload or the
        /// ICMP type and code. It returns null for input shorter than a minimal 20-byte header, for
        /// any version other than 4, and for a header length outside 20 to data.Length.
        /// </summary>
        private CapturedPacket ParseIpPacket(byte[] data)
        {
            if (data == null || data.Length < 20) return null;

            CapturedPacket packet = new CapturedPacket();
            packet.RawData = data;
            packet.Timestamp = DateTime.UtcNow;
            packet.TotalLength = data.Length;

            int version = (data[0] >> 4) & 0x0F;
            if (version != 4) return null;

            // The low nibble counts 32-bit words. For example, first byte 0x45 gives version 4 and
            // 5 × 4 = 20 header bytes.
            int ipHeaderLength = (data[0] & 0x0F) * 4;
            if (ipHeaderLength < 20 || ipHeaderLength > data.Length) return null;
            packet.IpHeaderLength = ipHeaderLength;

            packet.TimeToLive = data[8];
            // Standard IP protocol numbers are named. Any other number becomes "IP-n", for example
            // 2 becomes "IP-2", and such packets are counted under Other.
            packet.ProtocolNumber = data[9];

            switch (packet.ProtocolNumber)
            {
                case 1: packet.Protocol = "ICMP"; break;
                case 6: packet.Protocol = "TCP"; break;
                case 17: packet.Protocol = "UDP"; break;
                case 47: packet.Protocol = "GRE"; break;
                case 50: packet.Protocol = "ESP"; break;
                default: packet.Protocol = string.Format("IP-{0}", packet.ProtocolNumber); break;
            }

            packet.SourceIp = string.Format("{0}.{1}.{2}.{3}", data[12], data[13], data[14], data[15]);
            packet.DestIp = string.Format("{0}.{1}.{2}.{3}", data[16], data[17], data[18], data[19]);

            // A TCP packet needs 20 bytes after the IP header. Shorter ones are still returned but
            // keep ports 0 and an empty payload. Ports are read big-endian, and byte 13 holds the
            // flags.
            if (packet.ProtocolNumber == 6 && data.Length >= ipHeaderLength + 20)
            {
                int tcpOffset = ipHeaderLength;
                packet.SourcePort = (data[tcpOffset] << 8) | data[tcpOffset + 1];
                packet.DestPort = (data[tcpOffset + 2] << 8) | data[tcpOffset + 3];
                packet.TcpFlags = data[tcpOffset + 13];

                // The data offset is the high nibble of TCP byte 12, counted in 32-bit words. For
                // example, 0x50 gives 20 bytes, so with a 20-byte IP header the payload starts at
                // offset 40.
                int dataOffset = ((data[tcpOffset + 12] >> 4) & 0x0F) * 4;
                int payloadOffset = ipHeaderLength + dataOffset;

                // The payload runs to the end of the bytes received, not to the IP total-length
                // field. When no bytes remain, Payload stays the empty array and PayloadLength
                // stays 0.
                if (payloadOffset < data.Length)
                {
                    int payloadLen = data.Length - payloadOffset;
                    packet.PayloadLength = payloadLen;
                    packet.Payload = new byte[payloadLen];
                    Array.Copy(data, payloadOffset, packet.Payload, 0, payloadLen);
                }
            }
            else if (packet.ProtocolNumber == 17 && data.Length >= ipHeaderLength + 8)
            {
                int udpOffset = ipHeaderLength;
                packet.SourcePort = (data[udpOffset] << 8) | data[udpOffset + 1];
                packet.DestPort = (data[udpOffset + 2] << 8) | data[udpOffset + 3];

                int udpHeaderLen = 8;
                int payloadOffset = ipHeaderLength + udpHeaderLen;

                if (payloadOffset < data.Length)
                {
                    int payloadLen = data.Length - payloadOffset;
                    packet.PayloadLength = payloadLen;
                    packet.Payload = new byte[payloadLen];
                    Array.Copy(data, payloadOffset, packet.Payload, 0, payloadLen);
                }
            }
            else if (packet.ProtocolNumber == 1 && data.Length >= ipHeaderLength + 4)
            {
                int icmpOffset = ipHeaderLength;
                packet.IcmpType = data[icmpOffset];
                packet.IcmpCode = data[icmpOffset + 1];
            }

            return packet;
        }

        /// <summary>
        /// Each active filter must pass. The port and address filters accept a match on either the
        /// source or the destination side. With no filters set, every packet passes. Packets whose
        /// ports stay 0, such as ICMP, never pass a port filter because that filter needs a port
        /// above zero.
        /// </summary>
        private bool PassesFilter(CapturedPacket packet)
        {
            if (_hasProtocolFilter && !string.Equals(packet.Protocol, _filterProtocol, StringComparison.OrdinalIgnoreCase))
                return false;

            if (_hasPortFilter && packet.SourcePort != _filterPort && packet.DestPort != _filterPort)
                return false;

            if (_hasIpFilter && !string.Equals(packet.SourceIp, _filterIp, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(packet.DestIp, _filterIp, StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        /// <summary>
        /// Adds the packet, then drops the oldest entries while the count is over the cap. With a
        /// cap of 10000, the 10001st packet raises the count to 10001 and one dequeue brings it
        /// back to 10000.
        /// </summary>
        private void EnqueuePacket(CapturedPacket packet)
        {
            _packetBuffer.Enqueue(packet);
            Interlocked.Increment(ref _currentBufferCount);

            while (_currentBufferCount > _maxBufferPackets)
            {
                CapturedPacket removed;
                if (!_packetBuffer.TryDequeue(out removed)) break;
                Interlocked.Decrement(ref _currentBufferCount);
            }
        }

        /// <summary>
        /// Classifies by the name ParseIpPacket assigned, so GRE, ESP and every "IP-n" count as
        /// other.
        /// </summary>
        private void UpdateProtocolStats(string protocol)
        {
            if (protocol == "TCP") Interlocked.Increment(ref _tcpPackets);
            else if (protocol == "UDP") Interlocked.Increment(ref _udpPackets);
            else if (protocol == "ICMP") Interlocked.Increment(ref _icmpPackets);
            else Interlocked.Increment(ref _otherPackets);
        }

        private void OnPacketCaptured(CapturedPacket packet)
        {
            // Copying the delegate first means an unsubscribe on another thread between the null
            // check and the call cannot leave a null delegate to invoke.
            EventHandler<PacketCapturedEventArgs> handler = PacketCaptured;
            if (handler != null)
            {
                handler(this, new PacketCapturedEventArgs { Packet = packet });
            }
        }

        /// <summary>
        /// A null or empty protocol turns the filter off. Matching ignores case, so "tcp" matches
        /// "TCP".
        /// </summary>
        public void SetProtocolFilter(string protocol)
        {
            _filterProtocol = protocol;
            _hasProtocolFilter = !string.IsNullOrEmpty(protocol);
        }

        /// <summary>
        /// Zero or a negative port turns the port filter off.
        /// </summary>
        public void SetPortFilter(int port)
        {
            _filterPort = port;
            _hasPortFilter = port > 0;
        }

        /// <summary>
        /// Matched against the dotted-decimal strings ParseIpPacket builds, so the address must be
        /// written in that same form.
        /// </summary>
        public void SetIpFilter(string ip)
        {
            _filterIp = ip;
            _hasIpFilter = !string.IsNullOrEmpty(ip);
        }

        public void ClearFilters()
        {
            _hasProtocolFilter = false;
            _hasPortFilter = false;
            _hasIpFilter = false;
            _filterProtocol = null;
            _filterPort = 0;
            _filterIp = null;
        }

        /// <summary>
        /// Returns a snapshot in arrival order; later captures do not change the returned list.
        /// </summary>
        public List<CapturedPacket> GetBufferedPackets()
        {
            return _packetBuffer.ToList();
        }

        /// <summary>
        /// Returns the newest count packets in arrival order. With 5 buffered and count 2 it skips
        /// 3 and returns the last 2. A count of zero or less returns an empty list, and a count of
        /// at least the buffer size returns everything.
        /// </summary>
        public List<CapturedPacket> GetRecentPackets(int count)
        {
            List<CapturedPacket> all = _packetBuffer.ToList();
            if (all.Count <= count) return all;
            return all.Skip(all.Count - count).ToList();
        }

        public void ClearBuffer()
        {
            CapturedPacket packet;
            while (_packetBuffer.TryDequeue(out packet)) { }
            // The counter is reset after draining so BufferedPacketCount goes back to zero along
            // with the queue.
            Interlocked.Exchange(ref _currentBufferCount, 0);
        }

        /// <summary>
        /// Each counter is read on its own while the capture may be running, so Total may briefly
        /// differ from the sum of the four protocol counts. Every counted packet adds one to Total
        /// and one to exactly one protocol counter.
        /// </summary>
        public Dictionary<string, long> GetProtocolStats()
        {
            return new Dictionary<string, long>
            {
                ["TCP"] = _tcpPackets,
                ["UDP"] = _udpPackets,
                ["ICMP"] = _icmpPackets,
                ["Other"] = _otherPackets,
                ["Total"] = _totalPacketsCaptured
            };
        }

        /// <summary>
        /// Turns receive-all off before closing, and each step has its own try so one failure does
        /// not skip the rest. The null check makes repeated calls harmless; the method is called
        /// from Start's failure paths and from Stop.
        /// </summary>
        private void CleanupSocket()
        {
            if (_rawSocket != null)
            {
                try
                {
                    if (_rawSocket.IsBound)
                    {
                        byte[] inValue = BitConverter.GetBytes(RCVALL_OFF);
                        _rawSocket.IOControl(SIO_RCVALL, inValue, null);
                    }
                }
                catch (Exception) { }
                try { _rawSocket.Close(); }
                catch (Exception) { }
                try { _rawSocket.Dispose(); }
                catch (Exception) { }
                _rawSocket = null;
            }
        }

        /// <summary>
        /// Zeroes only the counters; buffered packets and filters are left as they are.
        /// </summary>
        public void ResetStats()
        {
            Interlocked.Exchange(ref _totalPacketsCaptured, 0);
            Interlocked.Exchange(ref _totalBytesCaptured, 0);
            Interlocked.Exchange(ref _tcpPackets, 0);
            Interlocked.Exchange(ref _udpPackets, 0);
            Interlocked.Exchange(ref _icmpPackets, 0);
            Interlocked.Exchange(ref _otherPackets, 0);
        }

        /// <summary>
        /// Runs once: the first call stops any capture and empties the queue, and later calls
        /// return immediately.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
            ClearBuffer();
        }
    }

    /// <summary>
    /// Result of ParseIpPacket. Ports, flags and ICMP fields stay 0 when the protocol or datagram
    /// length does not allow them to be read.
    /// </summary>
    public class CapturedPacket
    {
        public byte[] RawData { get; set; }
        public byte[] Payload { get; set; }
        public DateTime Timestamp { get; set; }
        public string SourceIp { get; set; }
        public string DestIp { get; set; }
        public int SourcePort { get; set; }
        public int DestPort { get; set; }
        public string Protocol { get; set; }
        public int ProtocolNumber { get; set; }
        public int TotalLength { get; set; }
        public int IpHeaderLength { get; set; }
        public int PayloadLength { get; set; }
        public byte TcpFlags { get; set; }
        public int TimeToLive { get; set; }
        public byte IcmpType { get; set; }
        public byte IcmpCode { get; set; }

        public CapturedPacket()
        {
            RawData = new byte[0];
            Payload = new byte[0];
            Timestamp = DateTime.UtcNow;
            SourceIp = string.Empty;
            DestIp = string.Empty;
            Protocol = string.Empty;
        }

        public bool IsSyn { get { return (TcpFlags & 0x02) != 0 && (TcpFlags & 0x10) == 0; } }
        /// <summary>
        /// Unlike NetworkPacket.IsAck, this tests only the ACK bit, so a SYN+ACK packet (0x12)
        /// reports IsAck true while IsSyn is false.
        /// </summary>
        public bool IsAck { get { return (TcpFlags & 0x10) != 0; } }
        public bool IsFin { get { return (TcpFlags & 0x01) != 0; } }
        public bool IsRst { get { return (TcpFlags & 0x04) != 0; } }
    }

    public class PacketCapturedEventArgs : EventArgs
    {
        public CapturedPacket Packet { get; set; }
    }
}
