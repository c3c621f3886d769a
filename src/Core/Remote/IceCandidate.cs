using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Quarivio.Core.Remote
{
    /// <summary>
    /// Candidate kinds as they travel in the one-byte type field of a candidate list (only 0
    /// and 1 are encoded).
    /// </summary>
    public static class CandidateType
    {
        /// <summary>An address of one of this machine's own interfaces.</summary>
        public const byte Host = 0;
        /// <summary>An address as seen from outside: a reflector's answer or the address the
        /// fleet channel observed.</summary>
        public const byte ServerReflexive = 1;
    }

    /// <summary>One address and UDP port at which a media session may be reached.</summary>
    public sealed class IceCandidate
    {
        public byte Type;
        public IPAddress Ip;
        public ushort Port;

        public IPEndPoint ToEndPoint()
        {
            return new IPEndPoint(Ip, Port);
        }

        /// <summary>Host candidates for <paramref name="port"/> on every IPv4 address of the
        /// interfaces that are up, loopback and tunnels left out (the media socket is IPv4).</summary>
        public static List<IceCandidate> GatherLocal(ushort port)
        {
            var list = new List<IceCandidate>();
            if (port == 0) return list;
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        IPAddress ip = ua.Address;
                        if (ip.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ip)) continue;
                        bool dup = false;
                        foreach (IceCandidate c in list) if (c.Ip.Equals(ip)) { dup = true; break; }
                        if (!dup) list.Add(new IceCandidate { Type = CandidateType.Host, Ip = ip, Port = port });
                    }
                }
            }
            catch (NetworkInformationException) { }
            return list;
        }

        public override string ToString()
        {
            return (Type == CandidateType.ServerReflexive ? "srflx " : "host ") + Ip + ":" + Port;
        }
    }
}
