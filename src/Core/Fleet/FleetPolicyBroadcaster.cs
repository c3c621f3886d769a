/*
 * Defines a twelve-flag FleetPolicyBundle and FleetCommander, which selects eligible peers and
 * produces one FleetCommandResult per peer for a policy push. PushPolicyAsync rejects
 * unaddressable peers and requires a fresh management lease. It then logs the blocked request and
 * returns a result whose Detail gives the reason, leaving DispatchOk and AcknowledgedByPeer false.
 * Incoming PolicyPush packets are likewise only logged as rejected. The private helpers turn a
 * bundle into settings and running components, and pack or unpack it as a version number plus a
 * 16-bit flag word.
 */
namespace Quarivio.Core.Fleet {

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Quarivio.Core.Logging;

    public class FleetPolicyBundle
    {
        /// <summary>
        /// Each flag matches one QuarivioSettings switch, as BuildLocalPolicy and ApplyPolicy map
        /// them.
        /// </summary>
        public bool RealTime  { get; set; }
        public bool Firewall  { get; set; }
        public bool Honeypot  { get; set; }
        public bool Behavior  { get; set; }
        public bool Execution { get; set; }
        public bool Usb       { get; set; }
        public bool Fileless  { get; set; }
        public bool BootGuard { get; set; }
        public bool PatchGuard { get; set; }
        public bool SelfHealing { get; set; }
        public bool RansomCorrelator { get; set; }
        public bool SelfDefense { get; set; }
    }

    public class FleetCommandResult
    {
        public string DeviceId          { get; set; }
        public string DeviceName        { get; set; }
        public bool   DispatchOk        { get; set; }
        public bool   AcknowledgedByPeer { get; set; }
        public DateTime At              { get; set; }
        /// <summary>
        /// Holds the reason text, such as an unaddressable peer, the lease failure reason or the
        /// dispatch refusal.
        /// </summary>
        public string Detail            { get; set; }
    }

    /// <summary>
    /// Fleet fan-out of policy commands to peers; dispatch is currently blocked.
    /// </summary>
    public class FleetCommander : IDisposable
    {
        private readonly FleetIdentity _identity;
        private readonly FleetDiscovery _discovery;

        private bool _disposed;
        private long _commandsDispatched;
        private long _commandsApplied;

        /// <summary>Commands sent to peers. In-process, not persisted.</summary>
        public long CommandsDispatched => Interlocked.Read(ref _commandsDispatched);

        /// <summary>Commands received and applied.</summary>
        public long CommandsApplied => Interlocked.Read(ref _commandsApplied);

        public FleetCommander(FleetIdentity identity, FleetDiscovery discovery)
        {
            // Both dependencies are required, and construction throws on null, so later methods
            // use them without null checks.
            _identity  = identity  ?? throw new ArgumentNullException(nameof(identity));
            _discovery = discovery ?? throw new ArgumentNullException(nameof(discovery));
        }

        public async Task<List<FleetCommandResult>> PushPolicyToAllAsync(FleetPolicyBundle policy)
        {
            var results = new List<FleetCommandResult>();
            // Only peers that run Quarivio, allow policy push and are not remote-only are
            // candidates. Each push is awaited in sequence.
            var peers = _discovery.GetPeers().Where(p => p.Status == FleetPeerStatus.HasQuarivio && p.AllowsPolicyPush && !p.IsRemoteOnly).ToList();
            // With no eligible peers the returned list is empty; otherwise results keep the
            // discovery order.
            foreach (var peer in peers)
            {
                var result = await PushPolicyAsync(peer, policy).ConfigureAwait(false);
                results.Add(result);
            }
            return results;
        }

        public async Task<FleetCommandResult> PushPolicyAsync(FleetPeer peer, FleetPolicyBundle policy)
        {
            // The result is filled in from the peer before the null check, so DeviceId and
            // DeviceName can be null in the returned record. At is local time from DateTime.Now.
            var result = new FleetCommandResult { DeviceId = peer?.DeviceId, DeviceName = peer?.DeviceName, At = DateTime.Now };
            if (peer == null || peer.StaticPublicBlob == null || peer.IpAddress == null)
            {
                result.Detail = "Peer not addressable";
                return result;
            }

            // Without a fresh lease, the result carries the lease reason or a default message.
            // With one, the request is logged with the actor's Username and Role and is then
            // refused.
            if (!FleetManagementAuthorization.Current.TryGetFreshLease(out var actor, out var reason))
            {
                result.Detail = reason ?? "Fresh administrator authentication required";
                return result;
            }
            try { EventLogger.Instance.Info("FleetManagement", "Blocked legacy LAN policy dispatch requested by " + actor.Username + " (" + actor.Role.ToString() + ")"); } catch { }
            result.Detail = "Managed policy dispatch is disabled until durable anti-replay state is provisioned";
            return result;
        }

        public void HandleIncoming(OpenedFleetPacket packet, IPEndPoint source)
        {
            if (packet == null) return;
            // Only PolicyPush is handled; other kinds and the source endpoint are ignored.
            switch (packet.Kind)
            {
                case FleetMessageKind.PolicyPush:
                    HandlePolicyPush(packet);
                    break;
            }
        }

        private void HandlePolicyPush(OpenedFleetPacket packet)
        {
            try
            {
                EventLogger.Instance.Warning("FleetCmd", "Rejected policy push: durable anti-replay state is unavailable");
            }
            catch { }
        }

        private static void ApplyPolicy(FleetPolicyBundle p)
        {
            // Only switches settings on: a false flag leaves the current setting as it is, so a
            // bundle cannot turn a feature off. Example: with RealTime false and Firewall true,
            // the firewall is enabled and real-time is left unchanged.
            QuarivioSettings.Update(s =>
            {
                if (p.RealTime)  s.RealTimeEnabled            = true;
                if (p.Firewall)  s.FirewallEnabled            = true;
                if (p.Honeypot)  s.HoneypotEnabled            = true;
                if (p.Behavior)  s.BehaviorProfilerEnabled    = true;
                if (p.Execution) s.ExecutionGateEnabled       = true;
                if (p.Usb)       s.UsbScannerEnabled          = true;
                if (p.Fileless)  s.FilelessDetectorEnabled    = true;
                if (p.BootGuard) s.BootSectorGuardEnabled     = true;
                if (p.PatchGuard) s.LivePatchGuardEnabled     = true;
                if (p.SelfHealing) s.SelfHealingEnabled       = true;
                if (p.RansomCorrelator) s.RansomCorrelatorEnabled = true;
                if (p.SelfDefense) s.SelfDefenseEnabled       = true;
            });

            try
            {
                // Settings are updated first. Then each enabled component that exists and is not
                // running is started. The single catch means that one failing start skips every
                // start after it.
                if (p.RealTime  && QuarivioEngine.RealTime is { IsRunning: false }) QuarivioEngine.RealTime.Start();
                if (p.Firewall  && QuarivioEngine.Firewall is { } fw) fw.IsEnabled = true;
                if (p.Honeypot  && QuarivioEngine.Honeypot is { IsRunning: false }) QuarivioEngine.Honeypot.StartAsync();
                if (p.Behavior  && QuarivioEngine.Behavior is { IsRunning: false }) QuarivioEngine.Behavior.Start();
                if (p.Execution && QuarivioEngine.Execution is { IsRunning: false }) QuarivioEngine.Execution.Start();
                if (p.Usb       && QuarivioEngine.UsbScanner is { IsRunning: false }) QuarivioEngine.UsbScanner.Start();
                if (p.Fileless  && QuarivioEngine.FilelessDetector is { IsRunning: false }) QuarivioEngine.FilelessDetector.Start();
                if (p.BootGuard && QuarivioEngine.BootGuard is { IsRunning: false }) QuarivioEngine.BootGuard.Start();
                if (p.PatchGuard && QuarivioEngine.PatchGuard is { IsRunning: false }) QuarivioEngine.PatchGuard.Start();
                if (p.SelfHealing && QuarivioEngine.SelfHealing is { IsRunning: false }) QuarivioEngine.SelfHealing.Start();
                if (p.RansomCorrelator && QuarivioEngine.RansomCorrelator is { IsRunning: false }) QuarivioEngine.RansomCorrelator.Start();
                // SelfDefense starts four components without an IsRunning check, skipping only
                // those that are null.
                if (p.SelfDefense)
                {
                    QuarivioEngine.Shield?.Start();
                    QuarivioEngine.Watchdog?.Start();
                    QuarivioEngine.DirectoryGuard?.Start();
                    QuarivioEngine.StartupEnforcer?.Start();
                }
            }
            catch { }
        }

        public static FleetPolicyBundle BuildLocalPolicy()
        {
            // Takes a snapshot of the current settings in the same twelve-flag shape that
            // PushPolicyToAllAsync takes.
            var s = QuarivioSettings.Current;
            return new FleetPolicyBundle
            {
                RealTime     = s.RealTimeEnabled,
                Firewall     = s.FirewallEnabled,
                Honeypot     = s.HoneypotEnabled,
                Behavior     = s.BehaviorProfilerEnabled,
                Execution    = s.ExecutionGateEnabled,
                Usb          = s.UsbScannerEnabled,
                Fileless     = s.FilelessDetectorEnabled,
                BootGuard    = s.BootSectorGuardEnabled,
                PatchGuard   = s.LivePatchGuardEnabled,
                SelfHealing  = s.SelfHealingEnabled,
                RansomCorrelator = s.RansomCorrelatorEnabled,
                SelfDefense  = s.SelfDefenseEnabled,
            };
        }

        private static byte[] SerializePolicy(FleetPolicyBundle p)
        {
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                // Layout: int32 version 1 followed by a ushort with one bit per flag, from
                // RealTime at bit 0 (1) to SelfDefense at bit 11 (2048). Example: RealTime and
                // Firewall alone give flags = 3, six bytes in all.
                bw.Write(1);
                ushort flags = 0;
                if (p.RealTime)  flags |= 1;
                if (p.Firewall)  flags |= 2;
                if (p.Honeypot)  flags |= 4;
                if (p.Behavior)  flags |= 8;
                if (p.Execution) flags |= 16;
                if (p.Usb)       flags |= 32;
                if (p.Fileless)  flags |= 64;
                if (p.BootGuard) flags |= 128;
                if (p.PatchGuard) flags |= 256;
                if (p.SelfHealing) flags |= 512;
                if (p.RansomCorrelator) flags |= 1024;
                if (p.SelfDefense) flags |= 2048;
                bw.Write(flags);
                return ms.ToArray();
            }
        }

        private static FleetPolicyBundle DeserializePolicy(byte[] data)
        {
            try
            {
                using (var ms = new MemoryStream(data))
                using (var br = new BinaryReader(ms))
                {
                    // Reads the same layout. A wrong version returns null; a null or short buffer
                    // throws inside and also returns null. Bits above 2048 are ignored.
                    if (br.ReadInt32() != 1) return null;
                    ushort flags = br.ReadUInt16();
                    return new FleetPolicyBundle
                    {
                        RealTime     = (flags & 1)    != 0,
                        Firewall     = (flags & 2)    != 0,
                        Honeypot     = (flags & 4)    != 0,
                        Behavior     = (flags & 8)    != 0,
                        Execution    = (flags & 16)   != 0,
                        Usb          = (flags & 32)   != 0,
                        Fileless     = (flags & 64)   != 0,
                        BootGuard    = (flags & 128)  != 0,
                        PatchGuard   = (flags & 256)  != 0,
                        SelfHealing  = (flags & 512)  != 0,
                        RansomCorrelator = (flags & 1024) != 0,
                        SelfDefense  = (flags & 2048) != 0,
                    };
                }
            }
            catch { return null; }
        }
        private static byte[] SharedPhraseBytes()
        {
            // Produces 32 bytes by SHA-256 over the UTF-8 bytes of a fixed prefix followed by
            // LanSharedSecret; a null setting is treated as empty.
            string phrase = QuarivioSettings.Current.LanSharedSecret ?? string.Empty;
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes("quarivio-fleet-phrase|" + phrase));
        }

        /// <summary>
        /// Only records disposal; the commander holds no timer or stream to release.
        /// </summary>
        public void Dispose() { if (_disposed) return; _disposed = true; }
    }
}
