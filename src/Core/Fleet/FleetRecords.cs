/*
 * Plain property records for login events, diagnostics, command results, log tails, user lists,
 * hardware-id reset results and rendezvous peers and packets, plus a cursor that tracks consumed
 * rendezvous inbox packets. The cursor works in three steps. Capture snapshots the epoch, last
 * sequence and version; TryBeginResponse checks a reply against that snapshot and yields a replay
 * floor; Commit advances the sequence. A version counter, bumped on every epoch change and Reset,
 * makes any snapshot taken before such a change fail the later steps.
 */
using System;
using System.Collections.Generic;

namespace Quarivio.Core.Fleet
{
    public class LoginEvent
    {
        public string Username { get; set; }
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }

        public string IpAddress { get; set; }
        public string WanIpAddress { get; set; }
        public DateTime At { get; set; }
        public bool Successful { get; set; }
        public string Note { get; set; }
    }

    public class DiagnosticReport
    {
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string Version { get; set; }
        public DateTime CapturedAt { get; set; }
        /// <summary>
        /// Keys match case-insensitively, so names that differ only in case share one entry;
        /// Counters below behaves the same way.
        /// </summary>
        public Dictionary<string, bool> EngineRunning { get; } =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        public int ActiveProtections { get; set; }
        public long QuarantinedItems { get; set; }
        public long LedgerEntries { get; set; }
        public long TamperRestorations { get; set; }
        public Dictionary<string, long> Counters { get; } =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        public string DriverFingerprint { get; set; }
    }

    public class CommandResult
    {
        public string DeviceId { get; set; }
        public SupportCommandKind Command { get; set; }
        public bool Accepted { get; set; }
        public bool Executed { get; set; }
        public string Detail { get; set; }
        public DateTime At { get; set; }
    }

    public class LogTailEntry
    {
        public DateTime At { get; set; }
        public string Source { get; set; }
        public string Severity { get; set; }
        public string Message { get; set; }
    }

    public class LogTailReport
    {
        public string DeviceId { get; set; }
        public List<LogTailEntry> Entries { get; } = new List<LogTailEntry>();
    }

    public class FleetUserSummary
    {
        public string Username { get; set; }
        public byte Role { get; set; }
        public bool IsLocked { get; set; }
        public bool Claimed { get; set; }
        public DateTime LastLoginAt { get; set; }
    }

    public class FleetUserReport
    {
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public List<FleetUserSummary> Users { get; } = new List<FleetUserSummary>();
    }

    public class ResetHwidResult
    {
        public string DeviceId { get; set; }
        public string Username { get; set; }
        public bool Executed { get; set; }
        public string Detail { get; set; }
    }

    public class RendezvousPeerInfo
    {
        public string SupportId { get; set; }
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string Fingerprint { get; set; }
        public byte[] StaticPublicBlob { get; set; }
        public byte[] StaticPublicSpki { get; set; }
        public DateTime AnnouncedAtUtc { get; set; }
    }

    public class RendezvousPacket
    {
        public long Seq { get; set; }
        public string FromSupportId { get; set; }
        public byte[] Payload { get; set; }
        public DateTime ReceivedAtUtc { get; set; }
    }

    internal sealed class RendezvousInboxCursor
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Empty until the first accepted response. IsValidEpoch never accepts an empty value, so
        /// this initial epoch never matches a server epoch.
        /// </summary>
        private string _epoch = string.Empty;
        private long _lastSequence;
        /// <summary>
        /// Incremented on every epoch switch and Reset; snapshots and responses carrying an older
        /// value are rejected.
        /// </summary>
        private long _version;

        public RendezvousCursorRequest Capture()
        {
            lock (_lock)
            {
                return new RendezvousCursorRequest
                {
                    Epoch = _epoch,
                    AfterSequence = _lastSequence,
                    Version = _version
                };
            }
        }

        public bool TryBeginResponse(string responseEpoch,
            RendezvousCursorRequest request, out RendezvousCursorResponse response)
        {
            response = default(RendezvousCursorResponse);
            if (!IsValidEpoch(responseEpoch)) return false;
            lock (_lock)
            {
                // A snapshot taken before a Reset or an epoch change is refused. Example: Capture
                // at version 3, then Reset moves the version to 4, so this call returns false.
                if (request.Version != _version) return false;
                // A new server epoch restarts the sequence at 0 and bumps the version, which
                // invalidates any other outstanding snapshot.
                if (!string.Equals(_epoch, responseEpoch, StringComparison.Ordinal))
                {
                    _epoch = responseEpoch;
                    _lastSequence = 0;
                    _version++;
                }
                // The requester's cursor only counts if it was captured in the same epoch.
                // ReplayFloor is the higher of that cursor and the committed sequence, so it never
                // moves backward within an epoch.
                long cursor = string.Equals(request.Epoch, responseEpoch, StringComparison.Ordinal)
                    ? Math.Max(0L, request.AfterSequence) : 0L;
                response = new RendezvousCursorResponse
                {
                    Epoch = _epoch,
                    ReplayFloor = Math.Max(_lastSequence, cursor),
                    Version = _version
                };
                return true;
            }
        }

        public void Commit(RendezvousCursorResponse response, long nextSequence)
        {
            lock (_lock)
            {
                // Commits from a stale response are ignored, and the sequence only moves forward.
                if (response.Version != _version ||
                    !string.Equals(response.Epoch, _epoch, StringComparison.Ordinal)) return;
                if (nextSequence > _lastSequence) _lastSequence = nextSequence;
            }
        }

        /// <summary>
        /// The test is strictly greater, so a sequence equal to the accepted one counts as already
        /// seen.
        /// </summary>
        public static bool IsNewSequence(long sequence, long acceptedSequence)
        {
            return sequence > acceptedSequence;
        }

        public void Reset()
        {
            lock (_lock)
            {
                _epoch = string.Empty;
                _lastSequence = 0;
                _version++;
            }
        }

        private static bool IsValidEpoch(string value)
        {
            // Base64 for 32 bytes is 44 characters, so the 64-character cap rejects oversized
            // input before decoding.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 64) return false;
            byte[] bytes;
            try { bytes = Convert.FromBase64String(value); }
            catch (FormatException) { return false; }
            return bytes.Length == 32;
        }
    }
}
