using System;
using Quarivio.Core.Logging;

namespace Quarivio.Core.Protection
{
    /// <summary>
    /// Advertiser used while no network advertiser is wired: the roster is kept and rotated,
    /// and each advertise/retract is only written to the event log.
    /// </summary>
    public sealed class LogOnlyDecoyAdvertiser : IDecoyAdvertiser
    {
        public static readonly LogOnlyDecoyAdvertiser Instance = new LogOnlyDecoyAdvertiser();

        private LogOnlyDecoyAdvertiser() { }

        public void AdvertiseDecoy(Decoy decoy)
        {
            if (decoy == null) return;
            try { EventLogger.Instance.Info("Deception", "decoy " + decoy.Id + " (" + decoy.Kind + " '" + decoy.Name + "') advertised (log only)"); } catch { }
        }

        public void RetractDecoy(Decoy decoy)
        {
            if (decoy == null) return;
            try { EventLogger.Instance.Info("Deception", "decoy " + decoy.Id + " retracted (log only)"); } catch { }
        }
    }

    /// <summary>
    /// Hardener that records what it was asked to do and changes nothing, so a peer's signal can
    /// add evidence but never harden or block this device.
    /// </summary>
    public sealed class LogOnlyHardener : IHardener
    {
        public static readonly LogOnlyHardener Instance = new LogOnlyHardener();

        private LogOnlyHardener() { }

        public void EnterHardenedMode(string[] attackerVector, int durationSeconds)
        {
            try
            {
                EventLogger.Instance.Warning("Propagation",
                    "hardened mode advised for " + durationSeconds + " s (vector: " +
                    string.Join(",", attackerVector ?? Array.Empty<string>()) + "); log only, nothing changed");
            }
            catch { }
        }

        public void ExitHardenedMode(string origin)
        {
            try { EventLogger.Instance.Info("Propagation", "hardened mode end advised by " + (origin ?? "?") + " (log only)"); } catch { }
        }
    }

    /// <summary>
    /// Mesh used when the fleet mesh is not available: the incident is written to the event log
    /// and sent nowhere.
    /// </summary>
    public sealed class LogOnlyPeerMesh : IPeerMesh
    {
        public static readonly LogOnlyPeerMesh Instance = new LogOnlyPeerMesh();

        private LogOnlyPeerMesh() { }

        public void BroadcastIncident(PropagationSignal signal)
        {
            if (signal == null) return;
            try
            {
                EventLogger.Instance.Info("Propagation",
                    "incident not shared, no fleet mesh (vector: " +
                    string.Join(",", signal.AttackerVector ?? Array.Empty<string>()) + ")");
            }
            catch { }
        }
    }
}
