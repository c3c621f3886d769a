/*
 * Matches network packets against a keyed set of signature rules and records an alert for every
 * rule that fires. CheckPacket decodes the payload once and filters each enabled rule by protocol,
 * addresses and ports. It then tries at most one of the rule's content, regex or byte tests. Each
 * hit goes through RecordAlert, which updates shared severity counters, per-source counts, a
 * capped per-source history and a capped observable alert list before raising AlertRaised. Rules
 * come from LoadBuiltInRules in the constructor, from AddRule, or from text parsed by
 * ParseSnortRule and ParseRuleOptions, and the query methods read the state RecordAlert builds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.ObjectModel;

namespace Quarivio.Core.NetworkSecurity
{
    public class IntrusionDetector
    {
        /// <summary>
        /// Rules keyed by Id. AddRule replaces any entry with the same Id, so Ids are unique and
        /// the last one added wins. CheckPacket enumerates this dictionary without locking, so a
        /// rule added or removed during a check may or may not be seen by that check.
        /// </summary>
        private readonly ConcurrentDictionary<string, IdsRule> _rules;
        /// <summary>
        /// Every recorded alert, oldest first, held at 10,000 by RecordAlert dropping the oldest.
        /// ObservableCollection is not thread-safe, so every change goes through _alertLock. The
        /// same instance is handed out through Alerts, so readers see the live collection.
        /// </summary>
        private readonly ObservableCollection<IntrusionAlert> _alerts;
        /// <summary>
        /// Per source IP, the newest alerts from that address, at most 1,000. Each list is locked
        /// on itself whenever RecordAlert changes it or GetCorrelatedAlerts reads it.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<IntrusionAlert>> _alertCorrelation;
        /// <summary>
        /// Per source IP, the number of alerts recorded since the last ClearAlerts. Unlike the
        /// correlation lists it has no cap, and it backs GetTopAttackers.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _alertCountBySource;

        /// <summary>
        /// Alert totals, the overall count plus one per severity, each bumped with Interlocked in
        /// RecordAlert. _totalAlerts equals the sum of the five severity counters as long as every
        /// alert's severity is one of the five cases RecordAlert handles.
        /// </summary>
        private long _totalAlerts;
        private long _alertsInfo;
        private long _alertsLow;
        private long _alertsMedium;
        private long _alertsHigh;
        private long _alertsCritical;
        /// <summary>
        /// Counts every non-null packet passed to CheckPacket, whether or not any rule matched.
        /// ClearAlerts does not reset it.
        /// </summary>
        private long _totalPacketsChecked;

        public ObservableCollection<IntrusionAlert> Alerts => _alerts;
        public long TotalAlerts => _totalAlerts;
        public long AlertsInfo => _alertsInfo;
        public long AlertsLow => _alertsLow;
        public long AlertsMedium => _alertsMedium;
        public long AlertsHigh => _alertsHigh;
        public long AlertsCritical => _alertsCritical;
        public long TotalPacketsChecked => _totalPacketsChecked;
        public int RuleCount => _rules.Count;

        /// <summary>
        /// Raised synchronously from RecordAlert on the thread that called CheckPacket, once per
        /// alert. It fires after the alert is already in Alerts and in the counters, so handlers
        /// see the updated totals.
        /// </summary>
        public event EventHandler<IntrusionAlert> AlertRaised;

        public IntrusionDetector()
        {
            _rules = new ConcurrentDictionary<string, IdsRule>();
            _alerts = new ObservableCollection<IntrusionAlert>();
            _alertCorrelation = new ConcurrentDictionary<string, List<IntrusionAlert>>();
            _alertCountBySource = new ConcurrentDictionary<string, int>();
            // The built-in rules are loaded last, after every collection exists, because AddRule
            // writes into _rules.
            LoadBuiltInRules();
        }

        /// <summary>
        /// Returns the alerts this packet produced, one per matching rule, in the order the rule
        /// dictionary enumerates rather than by Id. A null packet yields an empty list and is not
        /// counted. Each alert is recorded before this method returns, so the list holds the same
        /// alert objects that Alerts and the counters already include.
        /// </summary>
        public List<IntrusionAlert> CheckPacket(NetworkPacket pkt)
        {
            var alerts = new List<IntrusionAlert>();
            if (pkt == null) return alerts;

            Interlocked.Increment(ref _totalPacketsChecked);

            // Both strings stay empty when the payload is null or has no bytes, which turns off
            // the content and regex tests for every rule. In that case only the byte test can
            // still fire.
            string payloadText = string.Empty;
            string payloadLower = string.Empty;
            if (pkt.Payload != null && pkt.Payload.Length > 0)
            {
                // ISO-8859-1 maps each byte to the char with the same code, so string index i is
                // byte i and regex escapes such as \x00 test raw byte values. For example, bytes
                // 0x00 and 0xFC decode to the two chars U+0000 and U+00FC.
                payloadText = Encoding.GetEncoding("ISO-8859-1").GetString(pkt.Payload);
                // Lowered once per packet and shared by every nocase content rule. The invariant
                // mapping works char by char, so an index into this string is also an index into
                // payloadText.
                payloadLower = payloadText.ToLowerInvariant();
            }

            // The filters below run cheapest first: the enabled flag, the protocol, both
            // addresses, then both ports. A rule failing any of them is skipped before its payload
            // test runs.
            foreach (var kvp in _rules)
            {
                var rule = kvp.Value;
                if (!rule.IsEnabled) continue;

                // A rule protocol of exactly "any" matches every packet. Otherwise the name must
                // equal the packet's protocol ignoring case, so "tcp" from a parsed rule still
                // matches a packet marked "TCP".
                if (rule.Protocol != "any" && !rule.Protocol.Equals(pkt.Protocol, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Addresses are compared as exact, case-sensitive strings, and only the literal
                // "any" acts as a wildcard. A list, range or variable name in a rule therefore
                // matches only a packet whose address string is identical to it.
                if (rule.SourceIp != "any" && rule.SourceIp != pkt.SourceIp)
                    continue;

                if (rule.DestIp != "any" && rule.DestIp != pkt.DestIp)
                    continue;

                // A port other than "any" filters only when it parses as a plain integer. Text
                // that does not parse, such as "1024:" or "[80,443]", lets the rule through as if
                // it were "any". For example, SourcePort "80" against packet port 8080 skips the
                // rule.
                if (rule.SourcePort != "any" && int.TryParse(rule.SourcePort, out int srcPort) && srcPort != pkt.SourcePort)
                    continue;

                if (rule.DestPort != "any" && int.TryParse(rule.DestPort, out int dstPort) && dstPort != pkt.DestPort)
                    continue;

                // Only one test runs per rule, chosen in this order: content when ContentMatch is
                // set, else regex when RegexMatch is set, else bytes when ByteMatch has data. The
                // content and regex tests also need a non-empty payload, while the byte test needs
                // only a non-null one. So with a non-empty payload, a rule that has ContentMatch
                // is never tried against its RegexMatch or ByteMatch, and the one-byte flag rules
                // can fire on an empty payload.
                bool matched = false;

                if (!string.IsNullOrEmpty(rule.ContentMatch) && !string.IsNullOrEmpty(payloadText))
                {
                    // With Nocase both the payload and the pattern are lowered. Without it the
                    // ordinal search is case-sensitive, so "UNION" does not match "union".
                    string searchIn = rule.Nocase ? payloadLower : payloadText;
                    string pattern = rule.Nocase ? rule.ContentMatch.ToLowerInvariant() : rule.ContentMatch;
                    int idx = -1;
                    // Offset counts from the start of the payload. Zero, a negative value, or a
                    // value at or past the end makes the search cover the whole payload. For a
                    // positive in-range offset the search runs on the tail and the found index is
                    // shifted back to a payload position: payload "xyUNION SELECT", offset 2, tail
                    // index 0, absolute index 2.
                    if (rule.Offset > 0 && rule.Offset < searchIn.Length)
                    {
                        idx = searchIn.Substring(rule.Offset).IndexOf(pattern, StringComparison.Ordinal);
                        if (idx >= 0) idx += rule.Offset;
                    }
                    else
                    {
                        idx = searchIn.IndexOf(pattern, StringComparison.Ordinal);
                    }
                    if (idx >= 0)
                    {
                        // Depth limits where the match may start, not where it ends. With Depth
                        // 10, a match at index 10 is kept, while one at 11 means the rule does not
                        // fire for this packet. IndexOf returns the earliest occurrence, so no
                        // later occurrence could lie within Depth either.
                        if (rule.Depth > 0 && idx > rule.Depth) continue;
                        matched = true;
                    }
                }
                else if (!string.IsNullOrEmpty(rule.RegexMatch) && !string.IsNullOrEmpty(payloadText))
                {
                    try
                    {
                        // The options are Compiled, plus IgnoreCase for nocase rules. A new Regex
                        // is built for each such rule every time a packet reaches this point. The
                        // 100 ms timeout bounds each single IsMatch call.
                        var options = RegexOptions.Compiled;
                        if (rule.Nocase) options |= RegexOptions.IgnoreCase;
                        // Offset and Depth are not applied to regex rules, and the pattern runs
                        // over the whole decoded payload. Any exception, such as an invalid
                        // pattern from a parsed pcre option or a match timeout, is swallowed and
                        // leaves the rule unmatched, so the remaining rules are still checked.
                        var regex = new Regex(rule.RegexMatch, options, TimeSpan.FromMilliseconds(100));
                        if (regex.IsMatch(payloadText))
                            matched = true;
                    }
                    catch { }
                }
                else if (rule.ByteMatch != null && rule.ByteMatch.Length > 0 && pkt.Payload != null)
                {
                    // A one-byte ByteMatch on a TCP rule (the port-scan rules) is the TCP flags
                    // byte, which must equal it; longer ones are searched for in the payload.
                    matched = rule.ByteMatch.Length == 1 && rule.Protocol == "TCP"
                        ? pkt.TcpFlags == rule.ByteMatch[0]
                        : ByteSequenceMatch(pkt.Payload, rule.ByteMatch, rule.Offset, rule.Depth);
                }

                if (matched)
                {
                    // MatchedData holds the whole payload, not just the part that matched, or an
                    // empty array when the payload is null. Timestamp is the UTC time the rule
                    // matched, which is what GetCorrelatedAlerts filters on.
                    var alert = new IntrusionAlert
                    {
                        RuleId = rule.Id,
                        RuleName = rule.Name,
                        Description = rule.Description,
                        Timestamp = DateTime.UtcNow,
                        SourceIp = pkt.SourceIp,
                        DestIp = pkt.DestIp,
                        SourcePort = pkt.SourcePort,
                        DestPort = pkt.DestPort,
                        Protocol = pkt.Protocol,
                        Severity = rule.Severity,
                        MatchedData = pkt.Payload ?? Array.Empty<byte>()
                    };
                    alerts.Add(alert);
                    // Recorded at once, so AlertRaised handlers run before later rules are checked
                    // against this same packet. An exception from a handler leaves the rest of the
                    // rules unchecked.
                    RecordAlert(alert);
                }
            }

            return alerts;
        }

        /// <summary>
        /// Adds the rule or replaces the one with the same Id. A null rule or one with no Id is
        /// dropped silently, which is also the fate of a ParseSnortRule result whose options had no
        /// sid.
        /// </summary>
        public void AddRule(IdsRule rule)
        {
            if (rule == null || string.IsNullOrEmpty(rule.Id)) return;
            _rules.AddOrUpdate(rule.Id, rule, (_, __) => rule);
        }

        /// <summary>
        /// Removing an unknown Id does nothing. Alerts the rule has already raised stay in place.
        /// </summary>
        public void RemoveRule(string ruleId)
        {
            if (string.IsNullOrEmpty(ruleId)) return;
            _rules.TryRemove(ruleId, out _);
        }

        /// <summary>
        /// Returns null when no rule has this Id.
        /// </summary>
        public IdsRule GetRule(string ruleId)
        {
            _rules.TryGetValue(ruleId, out var rule);
            return rule;
        }

        /// <summary>
        /// Builds a new list from the current rules, so later AddRule or RemoveRule calls do not
        /// change it. IdsRule is a reference type, so the entries are the stored rule objects
        /// themselves.
        /// </summary>
        public List<IdsRule> GetAllRules()
        {
            return _rules.Values.ToList();
        }

        /// <summary>
        /// Unknown Ids are ignored. The flag lives on the stored rule object, which CheckPacket
        /// reads on every packet, so the change applies from the next check on.
        /// </summary>
        public void EnableRule(string ruleId)
        {
            if (_rules.TryGetValue(ruleId, out var rule))
                rule.IsEnabled = true;
        }

        public void DisableRule(string ruleId)
        {
            if (_rules.TryGetValue(ruleId, out var rule))
                rule.IsEnabled = false;
        }

        /// <summary>
        /// Parses one rule laid out as action, protocol, source address, source port, direction,
        /// destination address, destination port and a parenthesised option list. The text is split
        /// on single spaces into at most seven fields, the last holding everything after the sixth
        /// space, so extra spaces create empty fields that shift the positions. Empty text or fewer
        /// than five fields gives null. The result is not stored; pass it to AddRule.
        /// </summary>
        public IdsRule ParseSnortRule(string ruleText)
        {
            if (string.IsNullOrEmpty(ruleText)) return null;

            var rule = new IdsRule();
            var parts = ruleText.Trim().Split(new[] { ' ' }, 7);
            if (parts.Length < 5) return null;

            // Only alert, drop and log are recognised, in any letter case. Any other action word
            // becomes Alert.
            string action = parts[0].ToLowerInvariant();
            if (action == "alert") rule.Action = IdsAction.Alert;
            else if (action == "drop") rule.Action = IdsAction.Drop;
            else if (action == "log") rule.Action = IdsAction.Log;
            else rule.Action = IdsAction.Alert;

            // When the fifth field is -> or <> and a sixth field exists, the destination address
            // is the sixth field; otherwise the fifth field itself is taken as the destination
            // address. Example: "alert tcp any any -> any 80 (msg:x;)" splits into alert, tcp,
            // any, any, ->, any and "80 (msg:x;)", giving destIndex 5. The direction itself is not
            // stored, so <> behaves like ->.
            int destIndex = (parts[4] == "->" || parts[4] == "<>") && parts.Length > 5 ? 5 : 4;

            rule.Protocol = parts[1];
            rule.SourceIp = parts[2];
            rule.SourcePort = parts[3];
            rule.DestIp = parts[destIndex];

            // Everything after the destination address is rejoined with single spaces. The text
            // before the first '(' becomes the destination port, and the text between that '(' and
            // the last ')' is the option list. In the example above destPart is "80 (msg:x;)",
            // DestPort is "80" and the options are "msg:x;". Without a '(' the whole remainder
            // becomes DestPort, and with no fields left DestPort keeps IdsRule's default.
            if (parts.Length > destIndex + 1)
            {
                string destPart = string.Join(" ", parts, destIndex + 1, parts.Length - destIndex - 1);
                int parenStart = destPart.IndexOf('(');
                int parenEnd = destPart.LastIndexOf(')');
                if (parenStart < 0)
                {
                    rule.DestPort = destPart.Trim();
                }
                else
                {
                    rule.DestPort = destPart.Substring(0, parenStart).Trim();
                    if (parenEnd > parenStart)
                    {
                        string options = destPart.Substring(parenStart + 1, parenEnd - parenStart - 1);
                        ParseRuleOptions(rule, options);
                    }
                }
            }

            return rule;
        }

        /// <summary>
        /// Options are split on every ';', so a quoted value containing ';' is cut there and the
        /// pieces are read as separate options. The key is the lowered text before the first ':',
        /// and the value is the rest with surrounding spaces and double quotes stripped. An option
        /// without ':', such as nocase, gets an empty value. Unknown keys are ignored, and a
        /// repeated key overwrites the earlier one, except reference, which accumulates.
        /// </summary>
        private void ParseRuleOptions(IdsRule rule, string options)
        {
            var opts = options.Split(';');
            foreach (var opt in opts)
            {
                var trimmed = opt.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;

                int colonPos = trimmed.IndexOf(':');
                string key;
                string val;

                if (colonPos > 0)
                {
                    key = trimmed.Substring(0, colonPos).Trim().ToLowerInvariant();
                    val = trimmed.Substring(colonPos + 1).Trim().Trim('"');
                }
                else
                {
                    key = trimmed.Trim().ToLowerInvariant();
                    val = string.Empty;
                }

                switch (key)
                {
                    // msg becomes Name, and sid becomes Id, the key that AddRule stores the rule
                    // under. classtype lands in Description.
                    case "msg":
                        rule.Name = val;
                        break;
                    case "sid":
                        rule.Id = val;
                        break;
                    // The value is stored as written, with no escape or hex-block handling, and
                    // CheckPacket matches it as literal text. A nocase option affects it wherever
                    // it appears in the list, because it only sets a flag.
                    case "content":
                        rule.ContentMatch = val;
                        break;
                    case "pcre":
                        int lastSlash = val.LastIndexOf('/');
                        if (val.StartsWith("/") && lastSlash > 0)
                        {
                            string flags = new string(val.Substring(lastSlash + 1).Where(c => "imsx".IndexOf(c) >= 0).Distinct().ToArray());
                            rule.RegexMatch = (flags.Length > 0 ? "(?" + flags + ")" : string.Empty) + val.Substring(1, lastSlash - 1);
                        }
                        else
                            rule.RegexMatch = val.Trim('/');
                        break;
                    case "nocase":
                        rule.Nocase = true;
                        break;
                    // depth and offset keep their previous values when the number does not parse.
                    // They feed both the content search and ByteSequenceMatch.
                    case "depth":
                        if (int.TryParse(val, out int depth)) rule.Depth = depth;
                        break;
                    case "offset":
                        if (int.TryParse(val, out int offset)) rule.Offset = offset;
                        break;
                    case "classtype":
                        rule.Description = val;
                        break;
                    case "priority":
                        // Priorities 1 to 4 map to Critical, High, Medium and Low. Any other
                        // integer, including 0 and negatives, gives Info, while a non-numeric
                        // value leaves Severity unchanged.
                        if (int.TryParse(val, out int priority))
                        {
                            if (priority == 1) rule.Severity = IdsRuleSeverity.Critical;
                            else if (priority == 2) rule.Severity = IdsRuleSeverity.High;
                            else if (priority == 3) rule.Severity = IdsRuleSeverity.Medium;
                            else if (priority == 4) rule.Severity = IdsRuleSeverity.Low;
                            else rule.Severity = IdsRuleSeverity.Info;
                        }
                        break;
                    case "reference":
                        rule.References.Add(val);
                        break;
                    case "flow":
                        rule.FlowDirection = val;
                        break;
                }
            }
        }

        /// <summary>
        /// Ranks sources by alert count, highest first, and keeps the first count of them. Zero or
        /// a negative count gives an empty result, and a count beyond the number of sources returns
        /// them all. Sources with equal counts come out in the order the concurrent dictionary
        /// enumerates them.
        /// </summary>
        public Dictionary<string, int> GetTopAttackers(int count)
        {
            return _alertCountBySource
                .OrderByDescending(kvp => kvp.Value)
                .Take(count)
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        /// <summary>
        /// Always returns all five severities, with zero for any severity never seen since the last
        /// ClearAlerts.
        /// </summary>
        public Dictionary<IdsRuleSeverity, long> GetAlertsBySeverity()
        {
            return new Dictionary<IdsRuleSeverity, long>
            {
                [IdsRuleSeverity.Info] = _alertsInfo,
                [IdsRuleSeverity.Low] = _alertsLow,
                [IdsRuleSeverity.Medium] = _alertsMedium,
                [IdsRuleSeverity.High] = _alertsHigh,
                [IdsRuleSeverity.Critical] = _alertsCritical
            };
        }

        /// <summary>
        /// Returns the alerts from one source whose Timestamp is no older than window before now.
        /// Example: with a five-minute window and alerts stamped ten and three minutes ago, only
        /// the three-minute one comes back. Only the newest 1,000 alerts per source are kept, so
        /// older ones are gone whatever the window, and an unknown source gives an empty list.
        /// </summary>
        public List<IntrusionAlert> GetCorrelatedAlerts(string sourceIp, TimeSpan window)
        {
            var cutoff = DateTime.UtcNow - window;
            if (!_alertCorrelation.TryGetValue(sourceIp, out var alerts))
                return new List<IntrusionAlert>();

            // This is the same lock RecordAlert takes on the list, so the filter never sees a list
            // that is midway through an append or a trim.
            lock (alerts)
            {
                return alerts.Where(a => a.Timestamp >= cutoff).ToList();
            }
        }

        /// <summary>
        /// Resets the alert list, the correlation history, the per-source counts and the severity
        /// counters. The rules and TotalPacketsChecked are kept.
        /// </summary>
        public void ClearAlerts()
        {
            lock (_alertLock)
            {
                // Clearing raises the collection's reset notification while _alertLock is held.
                _alerts.Clear();
            }
            _alertCorrelation.Clear();
            _alertCountBySource.Clear();
            _totalAlerts = 0;
            _alertsInfo = 0;
            _alertsLow = 0;
            _alertsMedium = 0;
            _alertsHigh = 0;
            _alertsCritical = 0;
        }

        /// <summary>
        /// Guards every change to _alerts. ObservableCollection raises its change events inside
        /// Add, RemoveAt and Clear, so collection-changed handlers run while this lock is held.
        /// </summary>
        private readonly object _alertLock = new object();

        /// <summary>
        /// Updates, in order, the total and per-severity counters, the per-source count, the
        /// per-source history and the global list, then raises the event. A severity outside the
        /// five handled cases counts toward the total but toward no severity counter.
        /// </summary>
        private void RecordAlert(IntrusionAlert alert)
        {
            Interlocked.Increment(ref _totalAlerts);

            switch (alert.Severity)
            {
                case IdsRuleSeverity.Info:
                    Interlocked.Increment(ref _alertsInfo);
                    break;
                case IdsRuleSeverity.Low:
                    Interlocked.Increment(ref _alertsLow);
                    break;
                case IdsRuleSeverity.Medium:
                    Interlocked.Increment(ref _alertsMedium);
                    break;
                case IdsRuleSeverity.High:
                    Interlocked.Increment(ref _alertsHigh);
                    break;
                case IdsRuleSeverity.Critical:
                    Interlocked.Increment(ref _alertsCritical);
                    break;
            }

            // Starts a source at 1 on its first alert and adds 1 for each alert after that.
            _alertCountBySource.AddOrUpdate(alert.SourceIp, 1, (_, v) => v + 1);

            // A new source gets a fresh single-alert list. An existing list is appended to and,
            // once it holds more than 1,000 entries, trimmed from the front so the newest 1,000
            // remain. For example, at 1,001 entries RemoveRange(0, 1) drops the oldest.
            _alertCorrelation.AddOrUpdate(alert.SourceIp,
                new List<IntrusionAlert> { alert },
                (_, existing) =>
                {
                    lock (existing)
                    {
                        existing.Add(alert);
                        if (existing.Count > 1000)
                            existing.RemoveRange(0, existing.Count - 1000);
                    }
                    return existing;
                });

            lock (_alertLock)
            {
                _alerts.Add(alert);
                // Each call adds exactly one alert, so removing the single oldest is enough to
                // keep the list at 10,000.
                if (_alerts.Count > 10000)
                    _alerts.RemoveAt(0);
            }

            // The null-conditional call reads the delegate once, so having no subscribers is not
            // an error. Handlers run on this thread before CheckPacket moves on.
            AlertRaised?.Invoke(this, alert);
        }

        /// <summary>
        /// Slides the pattern along data one byte at a time and returns on the first full match.
        /// With depth above zero, only the first depth bytes are searched and the whole pattern
        /// must fit inside them, unlike content rules, where Depth bounds only the start. The
        /// search begins at offset, with a negative offset treated as 0. Example: 20 data bytes,
        /// depth 8, a 5-byte pattern and offset 0 try starts 0 through 3; if offset plus the
        /// pattern length exceeds the window, no start is tried and the result is false.
        /// </summary>
        private bool ByteSequenceMatch(byte[] data, byte[] pattern, int offset, int depth)
        {
            int searchLen = depth > 0 ? Math.Min(data.Length, depth) : data.Length;
            int startPos = Math.Max(0, offset);
            int endPos = searchLen - pattern.Length;

            for (int i = startPos; i <= endPos; i++)
            {
                bool match = true;
                for (int j = 0; j < pattern.Length; j++)
                {
                    if (data[i + j] != pattern[j])
                    {
                        match = false;
                        break;
                    }
                }
                if (match) return true;
            }
            return false;
        }

        /// <summary>
        /// Registers the built-in signatures, each through AddRule, so a repeated Id here would
        /// replace the earlier entry. Fields left out of an initializer keep IdsRule's defaults,
        /// and CheckPacket filters on them. Rules with a DestPort fire only for packets to that
        /// port, and content rules without Nocase are case-sensitive.
        /// </summary>
        private void LoadBuiltInRules()
        {
            // SQL Injection Rules (IDs 1-10)
            AddRule(new IdsRule { Id = "IDS-001", Name = "SQL Injection - UNION SELECT", Description = "Detects UNION SELECT SQL injection", ContentMatch = "UNION SELECT", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-002", Name = "SQL Injection - OR 1=1", Description = "Detects OR 1=1 SQL injection", ContentMatch = "OR 1=1", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-003", Name = "SQL Injection - DROP TABLE", Description = "Detects DROP TABLE SQL injection", ContentMatch = "DROP TABLE", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-004", Name = "SQL Injection - INSERT INTO", Description = "Detects INSERT INTO injection", ContentMatch = "INSERT INTO", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-005", Name = "SQL Injection - DELETE FROM", Description = "Detects DELETE FROM injection", ContentMatch = "DELETE FROM", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-006", Name = "SQL Injection - EXEC XP_", Description = "Detects EXEC XP_ stored procedure injection", ContentMatch = "EXEC XP_", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-007", Name = "SQL Injection - WAITFOR DELAY", Description = "Detects time-based blind SQL injection", ContentMatch = "WAITFOR DELAY", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-008", Name = "SQL Injection - BENCHMARK", Description = "Detects MySQL benchmark injection", ContentMatch = "BENCHMARK(", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-009", Name = "SQL Injection - CONCAT", Description = "Detects SQL CONCAT injection", ContentMatch = "CONCAT(", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Medium, Action = IdsAction.Alert });
            // A regex rule with Nocase gets RegexOptions.IgnoreCase, so this pattern also matches
            // a lowercase char(65).
            AddRule(new IdsRule { Id = "IDS-010", Name = "SQL Injection - CHAR()", Description = "Detects CHAR() SQL injection", RegexMatch = @"CHAR\(\d+\)", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });

            // XSS Rules (IDs 11-20)
            AddRule(new IdsRule { Id = "IDS-011", Name = "XSS - Script Tag", Description = "Detects script tag injection", ContentMatch = "<script>", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-012", Name = "XSS - Script Src", Description = "Detects script src injection", ContentMatch = "<script src=", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-013", Name = "XSS - Javascript Protocol", Description = "Detects javascript: protocol handler", ContentMatch = "javascript:", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-014", Name = "XSS - OnError Handler", Description = "Detects onerror event handler injection", ContentMatch = "onerror=", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-015", Name = "XSS - OnLoad Handler", Description = "Detects onload event handler injection", ContentMatch = "onload=", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-016", Name = "XSS - OnMouseOver Handler", Description = "Detects onmouseover event handler injection", ContentMatch = "onmouseover=", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Medium, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-017", Name = "XSS - IMG Tag Injection", Description = "Detects img tag with event handler", RegexMatch = @"<img[^>]+on\w+=", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-018", Name = "XSS - SVG OnLoad", Description = "Detects SVG onload XSS", ContentMatch = "<svg onload=", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-019", Name = "XSS - Body OnLoad", Description = "Detects body onload XSS", ContentMatch = "<body onload=", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-020", Name = "XSS - Eval Function", Description = "Detects eval() injection", ContentMatch = "eval(", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });

            // Path Traversal Rules (IDs 21-25)
            AddRule(new IdsRule { Id = "IDS-021", Name = "Directory Traversal - Unix", Description = "Detects Unix directory traversal", ContentMatch = "../../../", Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            // The verbatim string holds single backslashes, and they are matched literally.
            AddRule(new IdsRule { Id = "IDS-022", Name = "Directory Traversal - Windows", Description = "Detects Windows directory traversal", ContentMatch = @"..\..\..\", Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-023", Name = "Directory Traversal - Encoded", Description = "Detects URL-encoded directory traversal", ContentMatch = "%2e%2e%2f", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-024", Name = "Directory Traversal - Double Encoded", Description = "Detects double URL-encoded directory traversal", ContentMatch = "%252e%252e%252f", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            // Matches the three-character text %00 in the payload, not a zero byte.
            AddRule(new IdsRule { Id = "IDS-025", Name = "Directory Traversal - Null Byte", Description = "Detects null byte directory traversal", ContentMatch = "%00", Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });

            // Command Injection Rules (IDs 26-30)
            AddRule(new IdsRule { Id = "IDS-026", Name = "Command Injection - Semicolon", Description = "Detects semicolon command injection", RegexMatch = @";\s*(cat|ls|id|whoami|uname|pwd|wget|curl)", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-027", Name = "Command Injection - Pipe", Description = "Detects pipe command injection", RegexMatch = @"\|\s*(cat|ls|id|whoami|uname|pwd|wget|curl)", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-028", Name = "Command Injection - Backtick", Description = "Detects backtick command injection", RegexMatch = @"`[^`]+`", Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-029", Name = "Command Injection - $()", Description = "Detects $() command substitution injection", RegexMatch = @"\$\([^)]+\)", Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-030", Name = "Command Injection - && Chain", Description = "Detects && command chaining injection", RegexMatch = @"&&\s*(cat|ls|id|whoami|uname)", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });

            // Buffer Overflow Rules (IDs 31-34)
            AddRule(new IdsRule { Id = "IDS-031", Name = "Buffer Overflow - Long String", Description = "Detects potential buffer overflow via long strings", RegexMatch = "[A-Za-z]{500,}", Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            // This pattern is longer than one byte, so it is searched for in the payload by
            // ByteSequenceMatch rather than compared with the TCP flags.
            AddRule(new IdsRule { Id = "IDS-032", Name = "Buffer Overflow - NOP Sled", Description = "Detects NOP sled in network data", ByteMatch = new byte[] { 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90 }, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-033", Name = "Buffer Overflow - Format String", Description = "Detects format string attack", ContentMatch = "%n%n%n%n", Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-034", Name = "Buffer Overflow - Heap Spray", Description = "Detects heap spray pattern", RegexMatch = @"(\x0c){100,}", Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });

            // Known CVE Exploit Rules (IDs 35-45)
            AddRule(new IdsRule { Id = "IDS-035", Name = "EternalBlue - SMB Exploit", Description = "Detects EternalBlue MS17-010 exploit", ByteMatch = new byte[] { 0xFF, 0x53, 0x4D, 0x42, 0x72 }, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert, DestPort = "445" });
            AddRule(new IdsRule { Id = "IDS-036", Name = "BlueKeep - RDP Exploit", Description = "Detects CVE-2019-0708 BlueKeep exploit", ContentMatch = "MS_T120", Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert, DestPort = "3389" });
            // The dollar sign and brace are literal here, because content rules use IndexOf, not a
            // regex.
            AddRule(new IdsRule { Id = "IDS-037", Name = "Log4Shell - JNDI Lookup", Description = "Detects Log4Shell CVE-2021-44228", ContentMatch = "${jndi:", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-038", Name = "Log4Shell - Obfuscated Lookup", Description = "Detects obfuscated Log4Shell exploit", RegexMatch = @"\$\{[^}]*j[^}]*n[^}]*d[^}]*i[^}]*:", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-039", Name = "Spring4Shell - RCE", Description = "Detects Spring4Shell CVE-2022-22965", ContentMatch = "class.module.classLoader", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-040", Name = "ProxyShell - Exchange Exploit", Description = "Detects ProxyShell Exchange exploit chain", ContentMatch = "/autodiscover/autodiscover.json", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-041", Name = "PrintNightmare - Spooler Exploit", Description = "Detects PrintNightmare CVE-2021-34527", ContentMatch = @"\pipe\spoolss", Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-042", Name = "ZeroLogon - Netlogon Exploit", Description = "Detects ZeroLogon CVE-2020-1472", ByteMatch = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert, DestPort = "135" });
            // .{255,} needs 255 or more characters other than a newline after the two escaped
            // characters.
            AddRule(new IdsRule { Id = "IDS-043", Name = "SIGRed - DNS Exploit", Description = "Detects SIGRed CVE-2020-1350 DNS exploit", RegexMatch = @"\x00\xFC.{255,}", Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert, DestPort = "53" });
            AddRule(new IdsRule { Id = "IDS-044", Name = "Shellshock - Bash Exploit", Description = "Detects Shellshock CVE-2014-6271", ContentMatch = "() {", Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-045", Name = "Heartbleed - OpenSSL Exploit", Description = "Detects Heartbleed CVE-2014-0160", ByteMatch = new byte[] { 0x18, 0x03, 0x02, 0x00, 0x03, 0x01, 0x40, 0x00 }, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });

            // Malware C2 Signatures (IDs 46-53)
            AddRule(new IdsRule { Id = "IDS-046", Name = "Cobalt Strike - HTTP Beacon", Description = "Detects Cobalt Strike HTTP beacon", ByteMatch = new byte[] { 0x00, 0x00, 0xBE, 0xEF }, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-047", Name = "Cobalt Strike - DNS Beacon", Description = "Detects Cobalt Strike DNS beacon pattern", RegexMatch = @"[0-9a-f]{32,}\..*\.[a-z]{2,}", Protocol = "UDP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert, DestPort = "53" });
            AddRule(new IdsRule { Id = "IDS-048", Name = "Meterpreter - Reverse TCP", Description = "Detects Meterpreter reverse TCP payload", ByteMatch = new byte[] { 0x6D, 0x65, 0x74, 0x73, 0x76, 0x63 }, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-049", Name = "Meterpreter - HTTP Stager", Description = "Detects Meterpreter HTTP stager", ContentMatch = "/INITM", Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-050", Name = "Empire - PowerShell Agent", Description = "Detects Empire PowerShell agent", ContentMatch = "session_key=", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-051", Name = "Empire - Stager Beacon", Description = "Detects Empire stager beacon communication", ContentMatch = "/login/process.php", Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-052", Name = "Sliver C2 - HTTP Implant", Description = "Detects Sliver C2 HTTP implant beacon", RegexMatch = @"/[a-z]{8,12}\.php\?[a-z]=[A-Za-z0-9+/=]{20,}", Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-053", Name = "Havoc C2 - Demon Agent", Description = "Detects Havoc C2 framework communication", ContentMatch = "X-Havoc:", Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });

            // Data Exfiltration Rules (IDs 54-58)
            AddRule(new IdsRule { Id = "IDS-054", Name = "Data Exfil - Large Base64", Description = "Detects large base64 encoded data exfiltration", RegexMatch = @"[A-Za-z0-9+/]{500,}={0,2}", Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-055", Name = "Data Exfil - Hex Encoded", Description = "Detects hex encoded data exfiltration", RegexMatch = @"(?:[0-9a-fA-F]{2}){200,}", Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-056", Name = "Data Exfil - DNS Tunnel", Description = "Detects DNS-based data exfiltration", RegexMatch = @"[a-z0-9]{30,}\.[a-z0-9]{10,}\.[a-z]{2,}", Protocol = "UDP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert, DestPort = "53" });
            AddRule(new IdsRule { Id = "IDS-057", Name = "Data Exfil - ICMP Tunnel", Description = "Detects ICMP-based data exfiltration", RegexMatch = @".{200,}", Protocol = "ICMP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            // Because the whole payload is a single string, the ^ anchor ties this pattern to the
            // first payload bytes.
            AddRule(new IdsRule { Id = "IDS-058", Name = "Data Exfil - Unusual Port", Description = "Detects encrypted channel to unusual port", RegexMatch = @"^\x16\x03[\x00-\x03]", Protocol = "TCP", Severity = IdsRuleSeverity.Medium, Action = IdsAction.Alert });

            // Brute Force Detection (IDs 59-64)
            AddRule(new IdsRule { Id = "IDS-059", Name = "Brute Force - SSH Rapid Auth", Description = "Detects rapid SSH authentication attempts", ContentMatch = "SSH-2.0-", Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert, DestPort = "22" });
            AddRule(new IdsRule { Id = "IDS-060", Name = "Brute Force - FTP Login Fail", Description = "Detects FTP login failure pattern", ContentMatch = "530 Login incorrect", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert, DestPort = "21" });
            AddRule(new IdsRule { Id = "IDS-061", Name = "Brute Force - HTTP 401", Description = "Detects HTTP 401 authentication failure", ContentMatch = "401 Unauthorized", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Medium, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-062", Name = "Brute Force - RDP Auth Fail", Description = "Detects RDP authentication failure", ByteMatch = new byte[] { 0x03, 0x00, 0x00, 0x09, 0x02, 0xF0, 0x80, 0x21, 0x80 }, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert, DestPort = "3389" });
            AddRule(new IdsRule { Id = "IDS-063", Name = "Brute Force - SMTP Auth Fail", Description = "Detects SMTP authentication failure", ContentMatch = "535 Authentication failed", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert, DestPort = "25" });
            AddRule(new IdsRule { Id = "IDS-064", Name = "Brute Force - MySQL Auth Fail", Description = "Detects MySQL authentication failure", ContentMatch = "Access denied for user", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert, DestPort = "3306" });

            // Port Scan Detection (IDs 65-68)
            AddRule(new IdsRule { Id = "IDS-065", Name = "Port Scan - SYN Scan", Description = "Detects SYN-only packets indicating port scan", ByteMatch = new byte[] { 0x02 }, Protocol = "TCP", Severity = IdsRuleSeverity.Low, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-066", Name = "Port Scan - FIN Scan", Description = "Detects FIN-only packets indicating stealth scan", ByteMatch = new byte[] { 0x01 }, Protocol = "TCP", Severity = IdsRuleSeverity.Medium, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-067", Name = "Port Scan - XMAS Scan", Description = "Detects XMAS scan (FIN+PSH+URG flags)", ByteMatch = new byte[] { 0x29 }, Protocol = "TCP", Severity = IdsRuleSeverity.Medium, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-068", Name = "Port Scan - NULL Scan", Description = "Detects NULL scan (no flags set)", ByteMatch = new byte[] { 0x00 }, Protocol = "TCP", Severity = IdsRuleSeverity.Medium, Action = IdsAction.Alert });

            // Misc Attack Signatures (IDs 69-110)
            AddRule(new IdsRule { Id = "IDS-069", Name = "LDAP Injection", Description = "Detects LDAP injection attack", ContentMatch = ")(|(objectClass=*", Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-070", Name = "XXE - External Entity", Description = "Detects XML External Entity injection", ContentMatch = "<!ENTITY", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-071", Name = "XXE - SYSTEM Entity", Description = "Detects XXE SYSTEM entity declaration", ContentMatch = "SYSTEM \"file:", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-072", Name = "SSRF - Metadata Endpoint", Description = "Detects SSRF to cloud metadata", ContentMatch = "169.254.169.254", Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-073", Name = "SSRF - Internal Network", Description = "Detects SSRF to internal network", RegexMatch = @"http://(10\.|172\.(1[6-9]|2[0-9]|3[01])\.|192\.168\.)", Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-074", Name = "Reverse Shell - Bash", Description = "Detects bash reverse shell", ContentMatch = "/dev/tcp/", Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-075", Name = "Reverse Shell - Netcat", Description = "Detects netcat reverse shell", ContentMatch = "nc -e /bin/", Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-076", Name = "Reverse Shell - Python", Description = "Detects Python reverse shell", ContentMatch = "import socket,subprocess,os", Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-077", Name = "Reverse Shell - PowerShell", Description = "Detects PowerShell reverse shell", ContentMatch = "TCPClient(", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-078", Name = "Reverse Shell - Perl", Description = "Detects Perl reverse shell", ContentMatch = "use Socket;", Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-079", Name = "PowerShell - Download Cradle", Description = "Detects PowerShell download cradle", ContentMatch = "IEX(New-Object Net.WebClient)", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-080", Name = "PowerShell - Encoded Command", Description = "Detects encoded PowerShell execution", ContentMatch = "-EncodedCommand", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-081", Name = "PowerShell - Bypass Policy", Description = "Detects ExecutionPolicy bypass", ContentMatch = "-ExecutionPolicy Bypass", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-082", Name = "Mimikatz - Credential Dump", Description = "Detects Mimikatz credential dumping", ContentMatch = "sekurlsa::logonpasswords", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-083", Name = "Mimikatz - DCSync", Description = "Detects Mimikatz DCSync attack", ContentMatch = "lsadump::dcsync", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-084", Name = "WMI - Remote Execution", Description = "Detects WMI remote process creation", ContentMatch = "Win32_Process Create", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-085", Name = "PsExec - Remote Service", Description = "Detects PsExec remote execution", ContentMatch = "PSEXESVC", Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-086", Name = "SMB - EternalRomance", Description = "Detects EternalRomance SMB exploit", ByteMatch = new byte[] { 0xFF, 0x53, 0x4D, 0x42, 0x25 }, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert, DestPort = "445" });
            AddRule(new IdsRule { Id = "IDS-087", Name = "DNS Zone Transfer", Description = "Detects DNS zone transfer attempt", ByteMatch = new byte[] { 0x00, 0xFC }, Protocol = "TCP", Severity = IdsRuleSeverity.Medium, Action = IdsAction.Alert, DestPort = "53" });
            AddRule(new IdsRule { Id = "IDS-088", Name = "HTTP - WebShell Access", Description = "Detects web shell access pattern", RegexMatch = @"(cmd|eval|exec|system|passthru|shell_exec|popen)\s*\(", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-089", Name = "HTTP - File Inclusion", Description = "Detects remote file inclusion", RegexMatch = @"(include|require)(_once)?\s*\(\s*['""]https?://", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-090", Name = "Crypto Mining - Stratum", Description = "Detects cryptocurrency mining protocol", ContentMatch = "mining.subscribe", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Medium, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-091", Name = "Crypto Mining - XMRig", Description = "Detects XMRig mining software", ContentMatch = "XMRig", Protocol = "TCP", Severity = IdsRuleSeverity.Medium, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-092", Name = "Ransomware - Extension Pattern", Description = "Detects ransomware file extension changes", RegexMatch = @"\.(encrypted|locked|crypto|crypt|locky|cerber|wannacry|ryuk|maze)", Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-093", Name = "Ransomware - Ransom Note", Description = "Detects ransomware ransom note delivery", RegexMatch = @"(README_TO_DECRYPT|HOW_TO_RECOVER|DECRYPT_FILES|YOUR_FILES_ARE_ENCRYPTED)", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-094", Name = "HTTP - Deserialization Attack", Description = "Detects Java/PHP deserialization attack", RegexMatch = @"(rO0ABX|O:\d+:"")", Protocol = "TCP", Severity = IdsRuleSeverity.Critical, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-095", Name = "HTTP - SSTI Attack", Description = "Detects server-side template injection", RegexMatch = @"\{\{[^}]*\d+\s*[+*/-]\s*\d+[^}]*\}\}", Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-096", Name = "HTTP - JWT Token Theft", Description = "Detects JWT token in query string", RegexMatch = @"[?&]token=eyJ[A-Za-z0-9_-]+", Protocol = "TCP", Severity = IdsRuleSeverity.Medium, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-097", Name = "Kerberoasting - TGS Request", Description = "Detects Kerberoasting TGS requests", ContentMatch = "KRB_TGS_REP", Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-098", Name = "NTLM Relay Attack", Description = "Detects NTLM relay attempt", ContentMatch = "NTLMSSP", Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-099", Name = "SMB - Admin Share Access", Description = "Detects admin share access via SMB", RegexMatch = @"(ADMIN\$|C\$|IPC\$)", Protocol = "TCP", Severity = IdsRuleSeverity.Medium, Action = IdsAction.Alert, DestPort = "445" });
            AddRule(new IdsRule { Id = "IDS-100", Name = "HTTP - Server Header Leak", Description = "Detects sensitive server header information", RegexMatch = @"Server:\s*(Apache|nginx|IIS|Tomcat)/[0-9]", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Info, Action = IdsAction.Alert });
            // Case-sensitive substring test on UDP payloads sent to port 161.
            AddRule(new IdsRule { Id = "IDS-101", Name = "SNMP Community String", Description = "Detects default SNMP community string", ContentMatch = "public", Protocol = "UDP", Severity = IdsRuleSeverity.Medium, Action = IdsAction.Alert, DestPort = "161" });
            AddRule(new IdsRule { Id = "IDS-102", Name = "Telnet Clear Text Login", Description = "Detects telnet clear text authentication", ContentMatch = "login:", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Medium, Action = IdsAction.Alert, DestPort = "23" });
            AddRule(new IdsRule { Id = "IDS-103", Name = "HTTP - Open Redirect", Description = "Detects open redirect vulnerability", RegexMatch = @"(redirect|url|next|return|goto)=https?://", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.Medium, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-104", Name = "HTTP - CRLF Injection", Description = "Detects CRLF injection attack", ContentMatch = "%0d%0a", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-105", Name = "HTTP - Host Header Injection", Description = "Detects host header injection", RegexMatch = @"Host:.*\r\nHost:", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-106", Name = "IRC - Bot Command", Description = "Detects IRC botnet command channel", ContentMatch = "PRIVMSG #", Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-107", Name = "HTTP - Suspicious Multipart", Description = "Detects suspicious multipart file upload", RegexMatch = @"Content-Disposition:.*filename=.*\.(php|asp|aspx|jsp|exe|bat|cmd|ps1)", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            // Any payload that trips IDS-021 also contains this shorter text, so such a packet
            // raises both alerts.
            AddRule(new IdsRule { Id = "IDS-108", Name = "HTTP - Path Traversal Zip Slip", Description = "Detects Zip Slip path traversal", ContentMatch = "../../", Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-109", Name = "Credential Leak - Password", Description = "Detects password in clear text", RegexMatch = @"(password|passwd|pwd)\s*[:=]\s*[^ \r\n]{4,}", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
            AddRule(new IdsRule { Id = "IDS-110", Name = "Credential Leak - API Key", Description = "Detects API key in clear text", RegexMatch = @"(api[_-]?key|apikey|api[_-]?secret)\s*[:=]\s*[A-Za-z0-9]{16,}", Nocase = true, Protocol = "TCP", Severity = IdsRuleSeverity.High, Action = IdsAction.Alert });
        }
    }
}
