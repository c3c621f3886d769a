/*
 * Takes a time-windowed snapshot of events from a KernelEventBus and runs five independent rule
 * checks over it, each returning one CorrelatedPattern or null. The checks share only the snapshot
 * array and two static helpers: ContainsKeyword, a case-insensitive substring search over
 * EventType and every property value, and GetStringProp, a null-tolerant property lookup. No state
 * beyond the bus reference is kept, so each call's result depends only on what Query returns at
 * that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quarivio.Core.KernelProtection
{
    /// <summary>
    /// Correlates patterns across kernel events to detect high-level attack chains
    /// (ransomware, code injection, credential dumping, persistence, lateral movement).
    /// Read-only against <see cref="KernelEventBus"/>.
    /// </summary>
    public class KernelEventCorrelator
    {
        private readonly KernelEventBus _bus;

        /// <summary>
        /// A null bus is rejected here, so every later Query call can assume a bus exists.
        /// </summary>
        public KernelEventCorrelator(KernelEventBus bus)
        {
            _bus = bus ?? throw new ArgumentNullException(nameof(bus));
        }

        /// <summary>
        /// Inspects the most recent events within the given time window and returns detected
        /// multi-event attack patterns. Returns an empty list when no patterns match.
        /// </summary>
        public List<CorrelatedPattern> DetectPatterns(TimeSpan window)
        {
            var patterns = new List<CorrelatedPattern>();
            DateTime now = DateTime.UtcNow;
            DateTime start = now - window;

            // The predicate keeps events stamped from start through now inclusive; events stamped
            // after now are left out, and a negative window makes start later than now so nothing
            // matches. The second argument passed to Query is 10000.
            KernelEvent[] snapshot = _bus.Query(e => e.Timestamp >= start && e.Timestamp <= now, 10000);

            // All five detectors see the same snapshot and run in this fixed order, so the result
            // holds at most one pattern of each kind, listed in this order.
            CorrelatedPattern ransomware = DetectRansomware(snapshot);
            if (ransomware != null) patterns.Add(ransomware);

            CorrelatedPattern injection = DetectCodeInjection(snapshot);
            if (injection != null) patterns.Add(injection);

            CorrelatedPattern creds = DetectCredentialDump(snapshot);
            if (creds != null) patterns.Add(creds);

            CorrelatedPattern persistence = DetectPersistence(snapshot);
            if (persistence != null) patterns.Add(persistence);

            CorrelatedPattern lateral = DetectLateralMovement(snapshot);
            if (lateral != null) patterns.Add(lateral);

            return patterns;
        }

        private static CorrelatedPattern DetectRansomware(KernelEvent[] events)
        {
            // High volume of file writes together with shadow-copy deletion, ransom-note indicators or mass renames
            List<KernelEvent> fileWrites = events
                .Where(e => e.Source == KernelEventSource.FileFilter
                         && (e.EventType ?? string.Empty).IndexOf("Write", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            // Unlike the write filter, renames are taken from any source whose EventType contains
            // "Rename".
            List<KernelEvent> fileRenames = events
                .Where(e => (e.EventType ?? string.Empty).IndexOf("Rename", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            List<KernelEvent> shadowDeletion = events
                .Where(e => ContainsKeyword(e, "vssadmin") || ContainsKeyword(e, "shadowcopy") || ContainsKeyword(e, "wmic shadow"))
                .ToList();

            // The path test looks only at the FilePath property, on events of any source; events
            // without it are skipped.
            List<KernelEvent> ransomNotes = events
                .Where(e =>
                {
                    string path = GetStringProp(e, "FilePath");
                    if (string.IsNullOrEmpty(path)) return false;
                    string lower = path.ToLowerInvariant();
                    return lower.Contains("readme") || lower.Contains("ransom") || lower.Contains("decrypt") || lower.Contains("recover");
                })
                .ToList();

            // Thirty or more writes are always required; then at least one of shadow-copy
            // deletion, a ransom-note path or twenty or more renames must also be present.
            bool hasMassWrite = fileRenames.Count >= 20;
            bool hasHighWriteRate = fileWrites.Count >= 30;
            bool hasShadowDeletion = shadowDeletion.Count >= 1;
            bool hasRansomIndicator = ransomNotes.Count >= 1;

            if (hasHighWriteRate && (hasShadowDeletion || hasRansomIndicator || hasMassWrite))
            {
                double confidence = 0.5;
                // Example: 40 writes, one vssadmin event and 25 renames give 0.5 + 0.2 + 0.1 =
                // 0.8; with exactly 20 renames the pattern still fires but earns no rename bonus,
                // since the bonus needs more than 20.
                if (hasShadowDeletion) confidence += 0.2;
                if (hasRansomIndicator) confidence += 0.2;
                if (hasMassWrite && fileRenames.Count > 20) confidence += 0.1;

                // Only the first 50 writes and 20 renames are kept as evidence; an event matching
                // several lists is added once per list. The list is never empty here because at
                // least 30 writes passed, so Min and Max below have data.
                var matched = new List<KernelEvent>();
                matched.AddRange(fileWrites.Take(50));
                matched.AddRange(fileRenames.Take(20));
                matched.AddRange(shadowDeletion);
                matched.AddRange(ransomNotes);

                return new CorrelatedPattern
                {
                    Name = "Ransomware",
                    Events = matched,
                    Confidence = Math.Min(1.0, confidence),
                    FirstSeen = matched.Min(e => e.Timestamp),
                    LastSeen = matched.Max(e => e.Timestamp)
                };
            }

            return null;
        }

        private static CorrelatedPattern DetectCodeInjection(KernelEvent[] events)
        {
            // Process creation + memory allocation + memory write + remote thread creation
            List<KernelEvent> processCreate = events
                .Where(e => (e.EventType ?? string.Empty).IndexOf("ProcessCreate", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            List<KernelEvent> memAlloc = events
                .Where(e => ContainsKeyword(e, "VirtualAllocEx") || ContainsKeyword(e, "NtAllocateVirtualMemory"))
                .ToList();

            List<KernelEvent> memWrite = events
                .Where(e => ContainsKeyword(e, "WriteProcessMemory") || ContainsKeyword(e, "NtWriteVirtualMemory"))
                .ToList();

            List<KernelEvent> remoteThread = events
                .Where(e => ContainsKeyword(e, "CreateRemoteThread") || ContainsKeyword(e, "NtCreateThreadEx"))
                .ToList();

            // All four stages must appear somewhere in the window; their order, process ids and
            // targets are not compared, and confidence is fixed at 0.85.
            if (processCreate.Count > 0 && memAlloc.Count > 0 && memWrite.Count > 0 && remoteThread.Count > 0)
            {
                var matched = new List<KernelEvent>();
                matched.AddRange(processCreate);
                matched.AddRange(memAlloc);
                matched.AddRange(memWrite);
                matched.AddRange(remoteThread);

                return new CorrelatedPattern
                {
                    Name = "Code Injection",
                    Events = matched,
                    Confidence = 0.85,
                    FirstSeen = matched.Min(e => e.Timestamp),
                    LastSeen = matched.Max(e => e.Timestamp)
                };
            }

            return null;
        }

        private static CorrelatedPattern DetectCredentialDump(KernelEvent[] events)
        {
            List<KernelEvent> lsassOpen = events
                .Where(e =>
                {
                    if ((e.EventType ?? string.Empty).IndexOf("ProcessOpen", StringComparison.OrdinalIgnoreCase) < 0)
                        return false;
                    // TargetProcess is tried first and Target only when that lookup gives null;
                    // the match is a case-insensitive substring test for "lsass".
                    string target = GetStringProp(e, "TargetProcess") ?? GetStringProp(e, "Target") ?? string.Empty;
                    return target.IndexOf("lsass", StringComparison.OrdinalIgnoreCase) >= 0;
                })
                .ToList();

            List<KernelEvent> memRead = events
                .Where(e => ContainsKeyword(e, "ReadProcessMemory")
                         || ContainsKeyword(e, "NtReadVirtualMemory")
                         || ContainsKeyword(e, "MiniDumpWriteDump"))
                .ToList();

            // Only a ProcessOpen naming lsass plus any memory-read or dump keyword are needed; the
            // two are not tied to the same process.
            if (lsassOpen.Count > 0 && memRead.Count > 0)
            {
                var matched = new List<KernelEvent>();
                matched.AddRange(lsassOpen);
                matched.AddRange(memRead);

                return new CorrelatedPattern
                {
                    Name = "Credential Dump",
                    Events = matched,
                    Confidence = 0.9,
                    FirstSeen = matched.Min(e => e.Timestamp),
                    LastSeen = matched.Max(e => e.Timestamp)
                };
            }

            return null;
        }

        private static CorrelatedPattern DetectPersistence(KernelEvent[] events)
        {
            // Only registry-callback events whose KeyPath contains one of the four autostart paths
            // count, matched case-insensitively as substrings.
            List<KernelEvent> regPersist = events
                .Where(e => e.Source == KernelEventSource.RegistryCallback)
                .Where(e =>
                {
                    string key = GetStringProp(e, "KeyPath") ?? string.Empty;
                    return key.IndexOf(@"CurrentVersion\Run", StringComparison.OrdinalIgnoreCase) >= 0
                        || key.IndexOf("Winlogon", StringComparison.OrdinalIgnoreCase) >= 0
                        || key.IndexOf("Image File Execution Options", StringComparison.OrdinalIgnoreCase) >= 0
                        || key.IndexOf("AppInit_DLLs", StringComparison.OrdinalIgnoreCase) >= 0;
                })
                .ToList();

            // At least two such registry events are needed; a single one returns null.
            if (regPersist.Count >= 2)
            {
                return new CorrelatedPattern
                {
                    Name = "Persistence",
                    Events = regPersist,
                    Confidence = 0.75,
                    FirstSeen = regPersist.Min(e => e.Timestamp),
                    LastSeen = regPersist.Max(e => e.Timestamp)
                };
            }

            return null;
        }

        private static CorrelatedPattern DetectLateralMovement(KernelEvent[] events)
        {
            // The verbatim string is two backslashes, the UNC path prefix; each keyword is a
            // substring test over EventType and property values.
            List<KernelEvent> netLogon = events
                .Where(e => ContainsKeyword(e, @"\\") || ContainsKeyword(e, "admin$") || ContainsKeyword(e, "c$"))
                .ToList();

            // "wmic" also matches the "wmic shadow" text the ransomware check looks for, so one
            // event can feed both patterns.
            List<KernelEvent> wmiOrPsexec = events
                .Where(e => ContainsKeyword(e, "wmic") || ContainsKeyword(e, "psexec"))
                .ToList();

            if (netLogon.Count > 0 && wmiOrPsexec.Count > 0)
            {
                var matched = new List<KernelEvent>();
                matched.AddRange(netLogon);
                matched.AddRange(wmiOrPsexec);

                return new CorrelatedPattern
                {
                    Name = "Lateral Movement",
                    Events = matched,
                    Confidence = 0.7,
                    FirstSeen = matched.Min(e => e.Timestamp),
                    LastSeen = matched.Max(e => e.Timestamp)
                };
            }

            return null;
        }

        /// <summary>
        /// Returns true when keyword appears, ignoring case, in EventType or in the string form of
        /// any property value; property keys are not searched.
        /// </summary>
        private static bool ContainsKeyword(KernelEvent e, string keyword)
        {
            // Null events and empty keywords never match.
            if (e == null || string.IsNullOrEmpty(keyword)) return false;

            if ((e.EventType ?? string.Empty).IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            if (e.Properties != null)
            {
                foreach (var kv in e.Properties)
                {
                    // Null values become empty strings, so a null property never matches.
                    string val = kv.Value?.ToString() ?? string.Empty;
                    if (val.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null when the event or its property bag is null, the key is absent, or the
        /// stored value is null; otherwise the value's ToString result.
        /// </summary>
        private static string GetStringProp(KernelEvent e, string key)
        {
            if (e?.Properties == null) return null;
            if (!e.Properties.TryGetValue(key, out object value)) return null;
            return value?.ToString();
        }
    }
}
