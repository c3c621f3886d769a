/*
 * Buffers behavior events and matches them against a list of multi-step attack rules, where each
 * rule names categories that must all appear inside a time window ending at the current UTC time.
 * AddEvent and AddEvents append under the lock, cap the buffer, then run CheckCorrelations and
 * raise CorrelationDetected once per matching rule. CheckCorrelations copies the buffer and rules
 * under the lock and evaluates the copies unlocked. EvaluateRule groups in-window events by
 * required category, and once every category is found, CalculateConfidence scores the match
 * against the rule's minimum. Events leave the buffer only through the size cap, ClearEvents or
 * PruneOldEvents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quarivio.Models;

namespace Quarivio.Core.Behavioral
{
    /// <summary>
    /// Collects behavior events across a time window and detects attack chain patterns.
    /// Producers feed events here; the correlator batch-processes and fires CorrelationDetected.
    /// </summary>
    public class BehaviorCorrelator
    {
        /// <summary>
        /// Guards both the event buffer and its trimming; it also covers adding to and copying
        /// the rule list.
        /// </summary>
        private readonly object _lock = new object();
        private readonly TimeSpan _defaultWindow = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Upper bound on buffered events, enforced after every add by dropping entries from the
        /// front of the list. Those are the earliest added, not necessarily the earliest by
        /// Timestamp.
        /// </summary>
        private readonly int _maxBufferSize = 10000;
        /// <summary>
        /// Kept in insertion order, which the front-trimming in AddEvent and AddEvents relies on;
        /// evaluation filters by Timestamp, so the order does not affect matching.
        /// </summary>
        private readonly List<BehaviorEvent> _eventBuffer;
        /// <summary>
        /// Per-instance list seeded from BuildCorrelationRules. AddRule grows only this instance's
        /// list, and CheckCorrelations evaluates rules in list order, which is the order results
        /// are returned and raised.
        /// </summary>
        private readonly List<CorrelationRule> _rules;

        /// <summary>
        /// Raised synchronously on the thread that called AddEvent or AddEvents, after the lock is
        /// released. If a handler throws, the exception reaches that caller, and any later results
        /// from the same check are not raised.
        /// </summary>
        public event EventHandler<CorrelationResult> CorrelationDetected;

        public BehaviorCorrelator()
        {
            _eventBuffer = new List<BehaviorEvent>();
            // Rules are built once here; every later evaluation works from copies of this list
            // taken under _lock.
            _rules = BuildCorrelationRules();
        }

        /// <summary>
        /// Builds the default set of correlation rules for known attack patterns.
        /// </summary>
        private List<CorrelationRule> BuildCorrelationRules()
        {
            // A rule matches when at least one event of each listed category falls inside its
            // TimeWindow, with categories compared ignoring case. Categories overlap between
            // rules, so one set of events can satisfy several rules. For example, a file_create
            // plus a registry_persistence event within 30 seconds satisfy Registry Run Key
            // Persistence, and they are also half of Document Dropper's four categories.
            return new List<CorrelationRule>
            {
                new CorrelationRule
                {
                    // Name and Description are joined as "Name: Description" into the result's
                    // ThreatDescription, so editing either text changes what handlers receive.
                    Name = "Document Dropper",
                    Description = "Document spawns script interpreter which creates files and establishes persistence",
                    MitreTechnique = "T1204.002",
                    Severity = ThreatSeverity.Critical,
                    RequiredCategories = new List<string> { "office_spawn", "script_execution", "file_create", "registry_persistence" },
                    TimeWindow = TimeSpan.FromSeconds(60),
                    MinConfidence = 0.8
                },
                new CorrelationRule
                {
                    Name = "Ransomware Behavior",
                    Description = "Mass file reads followed by encrypted writes and ransom note creation",
                    MitreTechnique = "T1486",
                    Severity = ThreatSeverity.Critical,
                    RequiredCategories = new List<string> { "mass_file_read", "encrypted_write", "file_rename", "ransom_note" },
                    TimeWindow = TimeSpan.FromSeconds(30),
                    MinConfidence = 0.9
                },
                new CorrelationRule
                {
                    Name = "Credential Theft via LSASS",
                    Description = "Process opens lsass with debug privileges and reads memory",
                    MitreTechnique = "T1003.001",
                    Severity = ThreatSeverity.Critical,
                    RequiredCategories = new List<string> { "debug_privilege", "lsass_access", "memory_read" },
                    TimeWindow = TimeSpan.FromSeconds(15),
                    MinConfidence = 0.9
                },
                new CorrelationRule
                {
                    Name = "Lateral Movement via PsExec",
                    Description = "Service creation on remote system followed by process execution",
                    MitreTechnique = "T1570",
                    Severity = ThreatSeverity.High,
                    RequiredCategories = new List<string> { "network_connection", "service_creation", "remote_execution" },
                    TimeWindow = TimeSpan.FromSeconds(30),
                    MinConfidence = 0.8
                },
                new CorrelationRule
                {
                    Name = "Process Injection Chain",
                    Description = "Process opens another process, allocates memory, and writes executable code",
                    MitreTechnique = "T1055",
                    Severity = ThreatSeverity.Critical,
                    RequiredCategories = new List<string> { "process_open", "memory_alloc", "code_injection" },
                    TimeWindow = TimeSpan.FromSeconds(10),
                    MinConfidence = 0.85
                },
                new CorrelationRule
                {
                    Name = "DLL Side-Loading Attack",
                    Description = "Legitimate process loads unsigned DLL from non-system directory",
                    MitreTechnique = "T1574.002",
                    Severity = ThreatSeverity.High,
                    RequiredCategories = new List<string> { "dll_sideload", "unsigned_dll" },
                    TimeWindow = TimeSpan.FromSeconds(5),
                    MinConfidence = 0.75
                },
                new CorrelationRule
                {
                    Name = "UAC Bypass",
                    Description = "Registry modification in shell open keys followed by elevated process spawn",
                    MitreTechnique = "T1548.002",
                    Severity = ThreatSeverity.High,
                    RequiredCategories = new List<string> { "registry_hijack", "elevated_spawn" },
                    TimeWindow = TimeSpan.FromSeconds(15),
                    MinConfidence = 0.8
                },
                new CorrelationRule
                {
                    Name = "Data Exfiltration",
                    Description = "Bulk reads from sensitive directories followed by archive creation and network transfer",
                    MitreTechnique = "T1041",
                    Severity = ThreatSeverity.Critical,
                    RequiredCategories = new List<string> { "sensitive_read", "archive_create", "network_upload" },
                    TimeWindow = TimeSpan.FromSeconds(120),
                    MinConfidence = 0.75
                },
                new CorrelationRule
                {
                    Name = "Persistence via Scheduled Task",
                    Description = "File drop followed by scheduled task creation",
                    MitreTechnique = "T1053.005",
                    Severity = ThreatSeverity.High,
                    RequiredCategories = new List<string> { "file_create", "scheduled_task" },
                    TimeWindow = TimeSpan.FromSeconds(30),
                    MinConfidence = 0.7
                },
                new CorrelationRule
                {
                    Name = "PowerShell Download Cradle",
                    Description = "PowerShell spawned with download and execute pattern",
                    MitreTechnique = "T1059.001",
                    Severity = ThreatSeverity.High,
                    RequiredCategories = new List<string> { "powershell_spawn", "download_command", "script_execution" },
                    TimeWindow = TimeSpan.FromSeconds(20),
                    MinConfidence = 0.85
                },
                new CorrelationRule
                {
                    Name = "WMI Lateral Movement",
                    Description = "WMI process creation on remote system",
                    MitreTechnique = "T1047",
                    Severity = ThreatSeverity.High,
                    RequiredCategories = new List<string> { "wmi_spawn", "remote_execution", "network_connection" },
                    TimeWindow = TimeSpan.FromSeconds(30),
                    MinConfidence = 0.8
                },
                new CorrelationRule
                {
                    Name = "Reflective DLL Injection",
                    Description = "Memory allocation with execute permissions followed by reflective loader patterns",
                    MitreTechnique = "T1055.001",
                    Severity = ThreatSeverity.Critical,
                    RequiredCategories = new List<string> { "memory_alloc", "reflective_load", "code_execution" },
                    TimeWindow = TimeSpan.FromSeconds(5),
                    MinConfidence = 0.85
                },
                new CorrelationRule
                {
                    Name = "Keylogger Installation",
                    Description = "SetWindowsHookEx call combined with low-level keyboard hooks",
                    MitreTechnique = "T1056.001",
                    Severity = ThreatSeverity.High,
                    RequiredCategories = new List<string> { "hook_install", "keyboard_capture" },
                    TimeWindow = TimeSpan.FromSeconds(10),
                    MinConfidence = 0.8
                },
                new CorrelationRule
                {
                    Name = "Token Manipulation",
                    Description = "Token duplication and impersonation for privilege escalation",
                    MitreTechnique = "T1134",
                    Severity = ThreatSeverity.High,
                    RequiredCategories = new List<string> { "token_access", "token_duplicate", "impersonation" },
                    TimeWindow = TimeSpan.FromSeconds(10),
                    MinConfidence = 0.8
                },
                new CorrelationRule
                {
                    Name = "API Unhooking (EDR Evasion)",
                    Description = "Ntdll.dll reloaded from disk to bypass security hooks",
                    MitreTechnique = "T1562.001",
                    Severity = ThreatSeverity.Critical,
                    RequiredCategories = new List<string> { "ntdll_read", "memory_write", "hook_removal" },
                    TimeWindow = TimeSpan.FromSeconds(5),
                    MinConfidence = 0.85
                },
                new CorrelationRule
                {
                    Name = "Living Off The Land Binary (LOLBIN) Abuse",
                    Description = "System binaries used for proxy execution of malicious code",
                    MitreTechnique = "T1218",
                    Severity = ThreatSeverity.Medium,
                    RequiredCategories = new List<string> { "lolbin_spawn", "suspicious_args" },
                    TimeWindow = TimeSpan.FromSeconds(10),
                    MinConfidence = 0.7
                },
                new CorrelationRule
                {
                    Name = "AMSI Bypass",
                    Description = "AMSI DLL patched in memory to disable scanning",
                    MitreTechnique = "T1562.001",
                    Severity = ThreatSeverity.Critical,
                    RequiredCategories = new List<string> { "amsi_load", "memory_patch", "script_execution" },
                    TimeWindow = TimeSpan.FromSeconds(5),
                    MinConfidence = 0.85
                },
                new CorrelationRule
                {
                    Name = "Shadow Copy Deletion",
                    Description = "Volume shadow copies deleted before file encryption",
                    MitreTechnique = "T1490",
                    Severity = ThreatSeverity.Critical,
                    RequiredCategories = new List<string> { "vssadmin_run", "shadow_delete" },
                    TimeWindow = TimeSpan.FromSeconds(30),
                    MinConfidence = 0.9
                },
                new CorrelationRule
                {
                    Name = "Registry Run Key Persistence",
                    Description = "New executable dropped and registered in Run key for persistence",
                    MitreTechnique = "T1547.001",
                    Severity = ThreatSeverity.High,
                    RequiredCategories = new List<string> { "file_create", "registry_persistence" },
                    TimeWindow = TimeSpan.FromSeconds(30),
                    MinConfidence = 0.75
                },
                new CorrelationRule
                {
                    Name = "Fileless Malware Execution",
                    Description = "Script execution in memory with no file on disk",
                    MitreTechnique = "T1059",
                    Severity = ThreatSeverity.Critical,
                    RequiredCategories = new List<string> { "script_execution", "memory_only", "network_download" },
                    TimeWindow = TimeSpan.FromSeconds(15),
                    MinConfidence = 0.8
                },
                new CorrelationRule
                {
                    Name = "Discovery Reconnaissance",
                    Description = "Multiple system enumeration commands in rapid succession",
                    MitreTechnique = "T1082",
                    Severity = ThreatSeverity.Medium,
                    RequiredCategories = new List<string> { "system_enum", "network_enum", "user_enum" },
                    TimeWindow = TimeSpan.FromSeconds(60),
                    MinConfidence = 0.7
                },
                new CorrelationRule
                {
                    Name = "COM Object Hijacking",
                    Description = "COM object registry entry modified to point to malicious DLL",
                    MitreTechnique = "T1546.015",
                    Severity = ThreatSeverity.High,
                    RequiredCategories = new List<string> { "com_registry_change", "dll_load" },
                    TimeWindow = TimeSpan.FromSeconds(30),
                    MinConfidence = 0.8
                }
            };
        }

        /// <summary>
        /// Adds a single behavior event and triggers correlation check.
        /// </summary>
        public void AddEvent(BehaviorEvent evt)
        {
            // The add and the trim share one lock section, so other threads never see the buffer
            // above the cap.
            lock (_lock)
            {
                _eventBuffer.Add(evt);

                // Prune old events beyond max buffer size
                if (_eventBuffer.Count > _maxBufferSize)
                {
                    // Removes the overflow from the front. With 10,000 entries, adding one more
                    // gives 10,001, so RemoveRange(0, 1) drops the earliest-added event.
                    _eventBuffer.RemoveRange(0, _eventBuffer.Count - _maxBufferSize);
                }
            }

            // Check correlations outside the lock, then fire events
            var results = CheckCorrelations();
            // A rule whose events remain in the buffer and inside its window matches again on
            // every later add. The same chain is therefore raised repeatedly until its events age
            // out of the window or are pruned or cleared.
            foreach (var result in results)
            {
                // The null-conditional invoke makes a match with no subscribers a no-op, although
                // CheckCorrelations has already done the full evaluation.
                CorrelationDetected?.Invoke(this, result);
            }
        }

        /// <summary>
        /// Adds multiple behavior events and triggers a single correlation check.
        /// </summary>
        public void AddEvents(IEnumerable<BehaviorEvent> events)
        {
            lock (_lock)
            {
                // The whole sequence is enumerated while the lock is held. A batch larger than the
                // cap keeps only its last 10,000 items after the trim below.
                _eventBuffer.AddRange(events);

                if (_eventBuffer.Count > _maxBufferSize)
                {
                    _eventBuffer.RemoveRange(0, _eventBuffer.Count - _maxBufferSize);
                }
            }

            // One evaluation covers the whole batch, so a chain delivered in a single batch is
            // raised once for this call rather than once per event.
            var results = CheckCorrelations();
            foreach (var result in results)
            {
                CorrelationDetected?.Invoke(this, result);
            }
        }

        /// <summary>
        /// Checks accumulated events against correlation rules and returns matches.
        /// Does NOT fire the CorrelationDetected event.
        /// </summary>
        public List<CorrelationResult> CheckCorrelations()
        {
            // Returns at most one result per rule, in rule order, and returns an empty list when
            // nothing matches.
            var results = new List<CorrelationResult>();
            List<BehaviorEvent> snapshot;
            List<CorrelationRule> rules;

            lock (_lock)
            {
                // Snapshot taken so the long rule evaluation below runs without holding _lock,
                // letting producers keep adding while matching proceeds.
                snapshot = new List<BehaviorEvent>(_eventBuffer);
                // Rules are copied under the same lock that AddRule takes, so a rule added
                // concurrently is either fully in this pass or waits for the next one.
                rules = new List<CorrelationRule>(_rules);
            }

            // An empty buffer skips all rules. A non-empty buffer can still match nothing if every
            // event falls outside each rule's window.
            if (snapshot.Count == 0)
                return results;

            foreach (var rule in rules)
            {
                // Each rule sees the full snapshot and applies its own window, so a 5-second rule
                // and a 120-second rule can look at different subsets of the same events.
                var result = EvaluateRule(rule, snapshot);
                if (result != null)
                {
                    results.Add(result);
                }
            }

            return results;
        }

        /// <summary>
        /// Evaluates a single correlation rule against the event buffer within its time window.
        /// </summary>
        private CorrelationResult EvaluateRule(CorrelationRule rule, List<BehaviorEvent> events)
        {
            // The window ends at the current UTC time rather than at the newest event, and the
            // time is read separately for each rule. Event Timestamps are compared directly
            // against it, so a Timestamp in local time or in the future shifts or drops the event.
            var now = DateTime.UtcNow;
            // Example: with a 30-second window at 12:00:30 UTC, only events stamped from 12:00:00
            // through 12:00:30 inclusive are considered.
            var windowStart = now - rule.TimeWindow;

            // Filter events within the rule's time window
            var windowEvents = events
                .Where(e => e.Timestamp >= windowStart && e.Timestamp <= now)
                .ToList();

            if (windowEvents.Count == 0)
                return null;

            // Check if all required categories are present
            var matchedCategories = new Dictionary<string, List<BehaviorEvent>>();

            // Cost grows with in-window events times required categories; each event is tested
            // against every category of the rule.
            foreach (var evt in windowEvents)
            {
                foreach (var reqCategory in rule.RequiredCategories)
                {
                    // Matching ignores case, but the dictionary key is the rule's own spelling. An
                    // event with Category "File_Create" is therefore filed under "file_create"
                    // when the rule lists it that way.
                    if (string.Equals(evt.Category, reqCategory, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!matchedCategories.ContainsKey(reqCategory))
                        {
                            // A list is created only when the first event for a category arrives,
                            // so any key present always holds at least one event.
                            matchedCategories[reqCategory] = new List<BehaviorEvent>();
                        }
                        matchedCategories[reqCategory].Add(evt);
                    }
                }
            }

            // All required categories must be present
            if (matchedCategories.Count < rule.RequiredCategories.Count)
                return null;

            // Verify all required categories are present
            foreach (var reqCategory in rule.RequiredCategories)
            {
                // A rule listing the same category twice can never reach this point. Its
                // dictionary holds fewer keys than the list's Count, so the count check above
                // already rejected it.
                if (!matchedCategories.ContainsKey(reqCategory) || matchedCategories[reqCategory].Count == 0)
                    return null;
            }

            // Calculate confidence based on how tightly clustered the events are
            var confidence = CalculateConfidence(rule, matchedCategories, windowEvents);

            // MinConfidence is compared against the capped score from CalculateConfidence; a score
            // equal to the minimum passes.
            if (confidence < rule.MinConfidence)
                return null;

            // Collect all relevant events
            var relevantEvents = new List<BehaviorEvent>();
            foreach (var kvp in matchedCategories)
            {
                // Every matched event of every category goes into the result, not just one per
                // category. Three file_create events in the window all appear.
                relevantEvents.AddRange(kvp.Value);
            }
            // Sort by timestamp
            relevantEvents = relevantEvents.Distinct().OrderBy(e => e.Timestamp).ToList();

            // The result takes Severity and MitreTechnique from the rule; ConfidenceScore is the
            // capped value computed for this match.
            return new CorrelationResult
            {
                Events = relevantEvents,
                ThreatDescription = $"{rule.Name}: {rule.Description}",
                ConfidenceScore = confidence,
                MitreTechnique = rule.MitreTechnique,
                Severity = rule.Severity
            };
        }

        /// <summary>
        /// Calculates a confidence score for a rule match based on event density and timing.
        /// </summary>
        private double CalculateConfidence(CorrelationRule rule,
            Dictionary<string, List<BehaviorEvent>> matchedCategories,
            List<BehaviorEvent> windowEvents)
        {
            // Base confidence from the rule
            double baseConfidence = (double)matchedCategories.Count / rule.RequiredCategories.Count;

            // Time clustering factor: events spread over less time = higher confidence
            double clusteringBonus = 0;
            // Gathers every event matched in any category; these are the events the timing,
            // severity and process bonuses below are measured over.
            var allMatchedEvents = new List<BehaviorEvent>();
            foreach (var list in matchedCategories.Values)
                allMatchedEvents.AddRange(list);

            // A single matched event has no spread to measure, so it earns no clustering bonus.
            if (allMatchedEvents.Count >= 2)
            {
                var ordered = allMatchedEvents.OrderBy(e => e.Timestamp).ToList();
                // Spread from the earliest to the latest matched event. Example: events at
                // 12:00:02 and 12:00:14 give 12 seconds.
                var timespan = (ordered.Last().Timestamp - ordered.First().Timestamp).TotalSeconds;

                // If all events within 50% of the time window, bonus of 10%
                if (timespan > 0 && timespan <= rule.TimeWindow.TotalSeconds * 0.5)
                {
                    // For a 30-second window the limit is 15 seconds, so the 12-second spread
                    // above earns 0.1. A spread of exactly 0 seconds, with all events sharing one
                    // timestamp, earns nothing because of the "timespan > 0" test.
                    clusteringBonus = 0.1;
                }
            }

            // Severity escalation: high-severity events in the chain increase confidence
            double severityBonus = 0;
            foreach (var evt in allMatchedEvents)
            {
                // The comparison is strict, so a SeverityScore of exactly 0.8 earns nothing.
                // Math.Max keeps the bonus at 0.05 no matter how many events qualify.
                if (evt.SeverityScore > 0.8)
                {
                    severityBonus = Math.Max(severityBonus, 0.05);
                }
            }

            // Same-process bonus: if all events come from the same process (same PID), increase confidence
            double processBonus = 0;
            var pids = new HashSet<string>();
            foreach (var evt in allMatchedEvents)
            {
                // Events whose Properties lack a "ProcessId" entry are skipped rather than counted
                // as a distinct process.
                if (evt.Properties.TryGetValue("ProcessId", out var pid))
                {
                    pids.Add(pid);
                }
            }
            // The bonus needs exactly one distinct ProcessId value. If only one matched event
            // carries the key and the others have none, the bonus still applies. If no event
            // carries it, the bonus does not apply.
            if (pids.Count == 1)
            {
                processBonus = 0.05; // All events from same process
            }

            // Once EvaluateRule has found every required category, the base is 1.0. For example, 3
            // of 3 categories gives 1.0, plus up to 0.2 in bonuses, capped back to 1.0.
            return Math.Min(baseConfidence + clusteringBonus + severityBonus + processBonus, 1.0);
        }

        /// <summary>
        /// Clears all accumulated events.
        /// </summary>
        public void ClearEvents()
        {
            lock (_lock)
            {
                // Only events are cleared; rules added through AddRule stay.
                _eventBuffer.Clear();
            }
        }

        /// <summary>
        /// Prunes events older than the specified age.
        /// </summary>
        public void PruneOldEvents(TimeSpan maxAge)
        {
            // The cutoff is computed before taking the lock, from the current UTC time. A maxAge
            // of 30 seconds at 12:01:00 removes events stamped before 12:00:30.
            var cutoff = DateTime.UtcNow - maxAge;
            lock (_lock)
            {
                // The comparison is strict, so an event stamped exactly at the cutoff is kept.
                // Unlike the size cap, this removes by Timestamp regardless of insertion order.
                _eventBuffer.RemoveAll(e => e.Timestamp < cutoff);
            }
        }

        /// <summary>
        /// Returns the number of events currently in the buffer.
        /// </summary>
        public int EventCount
        {
            get
            {
                lock (_lock)
                {
                    // Read under the lock so the count matches a consistent buffer state while
                    // adds and trims run on other threads.
                    return _eventBuffer.Count;
                }
            }
        }

        /// <summary>
        /// Returns all configured correlation rules.
        /// </summary>
        public List<CorrelationRule> GetRules()
        {
            // Returns a new list, so callers adding to or removing from it do not change which
            // rules are evaluated.
            return new List<CorrelationRule>(_rules);
        }

        /// <summary>
        /// Adds a custom correlation rule.
        /// </summary>
        public void AddRule(CorrelationRule rule)
        {
            // Taken under _lock; CheckCorrelations copies _rules under the same lock before
            // evaluating.
            lock (_lock)
            {
                // No duplicate check is made; adding the same rule twice makes each match produce
                // two results.
                _rules.Add(rule);
            }
        }

        /// <summary>
        /// Gets recent events for display/debugging.
        /// </summary>
        public List<BehaviorEvent> GetRecentEvents(int count)
        {
            lock (_lock)
            {
                // Newest first by Timestamp, regardless of insertion order. A count of zero or
                // less returns an empty list, and a count above the buffer size returns every
                // event.
                return _eventBuffer
                    .OrderByDescending(e => e.Timestamp)
                    .Take(count)
                    .ToList();
            }
        }

        /// <summary>
        /// Gets events filtered by category.
        /// </summary>
        public List<BehaviorEvent> GetEventsByCategory(string category)
        {
            lock (_lock)
            {
                // Uses the same case-insensitive comparison as rule matching and keeps buffer
                // order. A null category matches events whose Category is null.
                return _eventBuffer
                    .Where(e => string.Equals(e.Category, category, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
        }
    }
}
