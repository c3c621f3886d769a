/*
 * Holds a fixed, in-memory catalogue of ATT&CK techniques and answers lookups over it by ID,
 * tactic, free-text keyword and behavior description, plus tactic-ordered reports. The constructor
 * fills the master list through the private Add helper, then derives three lookup structures from
 * it in one pass: an ID map, a tactic-to-techniques map and a word-to-IDs keyword index. No method
 * here changes these collections after construction. Every public list or dictionary result is a
 * new collection, though the technique objects inside are the shared instances. MapBehavior scores
 * techniques by adding keyword-index hits to bonuses for technique names found inside the text,
 * and report ordering comes from the fixed ranking of fourteen tactic names in GetTacticOrder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace Quarivio.Core.ThreatIntel
{
    /// <summary>
    /// MITRE ATT&CK framework mapper
    /// </summary>
    public class MitreAttackMapper
    {
        /// <summary>
        /// Master list in Add order, which is the order of the calls in InitializeTechniques.
        /// TechniqueCount, GetAllTechniques, SearchByKeyword and the name pass of MapBehavior read
        /// it directly, and BuildIndices derives the other three collections from it.
        /// </summary>
        private readonly List<MitreAttackTechnique> _techniques;
        /// <summary>
        /// ID to technique with a case-insensitive comparer, so "t1059.001" finds the same entry as
        /// "T1059.001". BuildIndices fills it by assignment, so if two Add calls shared an ID the
        /// later one would win here, while both would stay in _techniques and _tacticMap.
        /// </summary>
        private readonly Dictionary<string, MitreAttackTechnique> _techniqueMap;
        /// <summary>
        /// Tactic name to its techniques, in Add order. Lookup ignores case, but each key keeps the
        /// exact spelling from the first technique filed under it, and GetTacticOrder compares
        /// those spellings case-sensitively.
        /// </summary>
        private readonly Dictionary<string, List<MitreAttackTechnique>> _tacticMap;
        /// <summary>
        /// Lower-cased word of three or more characters from a technique's name, description or
        /// detection text, mapped to the IDs of techniques whose texts contain it, each ID listed
        /// at most once per word. MapBehavior reads it. For example "4720" maps only to T1136.001,
        /// because only that entry's detection text holds it.
        /// </summary>
        private readonly Dictionary<string, List<string>> _keywordIndex;

        /// <summary>
        /// Each Add call appends exactly one entry to _techniques, so this equals the number of Add
        /// calls made in InitializeTechniques.
        /// </summary>
        public int TechniqueCount => _techniques.Count;

        /// <summary>
        /// Builds the whole catalogue eagerly, so each instance pays for every Add call and the
        /// indexing up front and is ready for queries once construction returns.
        /// </summary>
        public MitreAttackMapper()
        {
            _techniques = new List<MitreAttackTechnique>();
            // With the ignore-case comparer, lookups succeed whatever casing the caller uses for
            // an ID or tactic.
            _techniqueMap = new Dictionary<string, MitreAttackTechnique>(StringComparer.OrdinalIgnoreCase);
            _tacticMap = new Dictionary<string, List<MitreAttackTechnique>>(StringComparer.OrdinalIgnoreCase);
            // Keys are lower-cased before insertion and MapBehavior lower-cases its tokens too, so
            // the ignore-case comparer adds nothing beyond what the lower-casing already ensures.
            _keywordIndex = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            // Must run before BuildIndices, which only walks _techniques: indexing first would
            // leave every map empty while TechniqueCount still reported the entries. The static
            // platform arrays are already set by now, because static field initializers run before
            // the first instance is constructed.
            InitializeTechniques();
            BuildIndices();
        }

        /// <summary>
        /// Get a technique by its ATT&CK ID (e.g., "T1059.001")
        /// </summary>
        public MitreAttackTechnique GetTechnique(string id)
        {
            // TryGetValue leaves technique at its default when the ID is unknown, so a miss
            // returns that default instead of throwing, while a null id makes the dictionary throw
            // ArgumentNullException. Sub-technique IDs are separate keys: "T1059" returns only the
            // parent entry, never its children.
            _techniqueMap.TryGetValue(id, out var technique);
            return technique;
        }

        /// <summary>
        /// Get all techniques belonging to a specific tactic
        /// </summary>
        public List<MitreAttackTechnique> GetByTactic(string tactic)
        {
            // Matching ignores case ("execution" works) but is exact otherwise. Each entry is
            // filed under the tactic from its own Add call, so T1550.001 appears under Lateral
            // Movement while its parent T1550 sits under Defense Evasion. A copy is returned so
            // callers cannot alter the shared list.
            if (_tacticMap.TryGetValue(tactic, out var techniques))
                return new List<MitreAttackTechnique>(techniques);
            // An unknown tactic yields an empty list rather than null, so callers can iterate the
            // result without a check.
            return new List<MitreAttackTechnique>();
        }

        /// <summary>
        /// Get all techniques in the framework
        /// </summary>
        public List<MitreAttackTechnique> GetAllTechniques()
        {
            // Copy in Add order, which groups entries by tactic as InitializeTechniques lists
            // them; the technique objects are the same instances the maps hold.
            return new List<MitreAttackTechnique>(_techniques);
        }

        /// <summary>
        /// Get all tactic names
        /// </summary>
        public List<string> GetAllTactics()
        {
            // Keys are the tactic spellings used in the Add calls, sorted by GetTacticOrder. All
            // fourteen present tactics match a case there, so the result starts with
            // Reconnaissance and ends with Impact; any other tactic would rank 99 and sort after
            // them.
            return _tacticMap.Keys.OrderBy(t => GetTacticOrder(t)).ToList();
        }

        /// <summary>
        /// Map a behavior description to ATT&CK techniques using keyword matching
        /// </summary>
        public List<MitreAttackTechnique> MapBehavior(string description)
        {
            // Null or empty text returns an empty list at once. Whitespace-only text passes this
            // check but produces no tokens and no name matches, so it also ends with an empty
            // result.
            if (string.IsNullOrEmpty(description))
                return new List<MitreAttackTechnique>();

            // Lower-casing once here serves both passes: tokens must match the lower-cased keyword
            // index, and the name pass compares against lower-cased names.
            var descriptionLower = description.ToLowerInvariant();
            // Uses the same separator set as BuildIndices, so a word splits the same way on both
            // sides: "cmd.exe" becomes "cmd" and "exe", and "HTTP/HTTPS" becomes "http" and
            // "https". Characters outside the set, such as quotes or '!', stay inside tokens, so
            // "powershell!" does not match the indexed "powershell".
            var tokens = descriptionLower.Split(new[] { ' ', ',', '.', ';', ':', '-', '_', '/', '\\', '(', ')', '[', ']' },
                StringSplitOptions.RemoveEmptyEntries);

            // Technique ID to accumulated score; an ID gets an entry only when at least one token
            // or name match hits it.
            var scores = new Dictionary<string, double>();

            foreach (var token in tokens)
            {
                // Mirrors the index's three-character minimum. The index holds no shorter words,
                // so skipping "to" or "c2" here loses no match.
                if (token.Length < 3) continue;
                if (_keywordIndex.TryGetValue(token, out var techIds))
                {
                    // Every occurrence of a token scores again. In "dns dns tunnel", each
                    // technique indexed under "dns" gets 2 from that word, because the outer loop
                    // runs once per token occurrence even though the index lists each ID only once
                    // per word.
                    foreach (var id in techIds)
                    {
                        // Seeds a zero so the += below has an entry to add to; reading a missing
                        // key through the indexer would throw KeyNotFoundException.
                        if (!scores.ContainsKey(id))
                            scores[id] = 0;
                        scores[id] += 1.0;
                    }
                }
            }

            // Also check multi-word matches
            foreach (var tech in _techniques)
            {
                // This is a plain substring test, not a word match. "dnscat" contains "dns", so
                // T1071.004 (named DNS) gets the bonus, and "spearphishing link" boosts both T1566
                // (Phishing) and T1566.002. A name used twice, such as "Local Account" for
                // T1136.001 and T1087.001, boosts both entries. Each technique's name is
                // lower-cased again on every call.
                if (descriptionLower.Contains(tech.Name.ToLowerInvariant()))
                {
                    if (!scores.ContainsKey(tech.Id))
                        scores[tech.Id] = 0;
                    // A name match adds 5 once, however often the name appears. Worked example,
                    // "Attacker used PowerShell to dump LSASS memory": T1003.001 (LSASS Memory)
                    // gets 1 each for dump, lsass and memory plus 5 for its name, making 8.
                    // T1059.001 gets 1 + 5 = 6, and T1003 gets 2 for dump and lsass.
                    scores[tech.Id] += 5.0; // Boost technique name matches
                }
            }

            // Ranks by descending score, keeps the top 20, then drops entries below 1. This code
            // does not fix the order among equal scores. Every key is a technique ID present in
            // the ID map, so the indexer lookup finds each one. IDs written in the text, such as
            // "T1059", add nothing, because IDs are never indexed or name-matched.
            return scores
                .OrderByDescending(s => s.Value)
                .Take(20)
                .Where(s => s.Value >= 1.0)
                .Select(s => _techniqueMap[s.Key])
                .ToList();
        }

        /// <summary>
        /// Search techniques by keyword
        /// </summary>
        public List<MitreAttackTechnique> SearchByKeyword(string keyword)
        {
            // A null keyword throws at ToLowerInvariant, and an empty one is contained in every
            // string, so it returns the whole catalogue. Unlike MapBehavior, the keyword is
            // matched as a raw substring of the full texts, phrases and short words included, so
            // "lsa" matches LSA Secrets and every entry that mentions LSASS.
            var lower = keyword.ToLowerInvariant();
            // Scans every technique on each call and lower-cases its three texts each time.
            // Results keep Add order with no ranking, and each technique appears once even when
            // several of its fields match.
            return _techniques.Where(t =>
                t.Name.ToLowerInvariant().Contains(lower) ||
                t.Description.ToLowerInvariant().Contains(lower) ||
                t.Detection.ToLowerInvariant().Contains(lower)).ToList();
        }

        /// <summary>
        /// Generate an ATT&CK Navigator-style coverage matrix
        /// </summary>
        public Dictionary<string, List<MitreAttackTechnique>> GenerateCoverageMatrix()
        {
            // Uses the default case-sensitive comparer, unlike _tacticMap; keys are copied from
            // _tacticMap unchanged.
            var matrix = new Dictionary<string, List<MitreAttackTechnique>>();
            // Inserts tactics in GetTacticOrder order, Reconnaissance first; ExportMatrixText
            // prints its sections in the order it enumerates this dictionary.
            foreach (var kvp in _tacticMap.OrderBy(k => GetTacticOrder(k.Key)))
            {
                // Each tactic gets its own list copy, so editing the matrix leaves GetByTactic and
                // the indices unchanged; within a tactic, techniques keep Add order.
                matrix[kvp.Key] = new List<MitreAttackTechnique>(kvp.Value);
            }
            return matrix;
        }

        /// <summary>
        /// Export the ATT&CK matrix as a text report
        /// </summary>
        public string ExportMatrixText()
        {
            var sb = new StringBuilder();
            // Title line followed by an 80-character rule of '='; the tactic sections below use a
            // shorter 60-character rule of '-'.
            sb.AppendLine("MITRE ATT&CK Enterprise Matrix Coverage");
            sb.AppendLine(new string('=', 80));

            var matrix = GenerateCoverageMatrix();
            foreach (var kvp in matrix)
            {
                // The leading newline plus AppendLine's own line break leaves a blank line before
                // each tactic header. Twenty Add calls file entries under Execution, so its header
                // reads "[Execution] (20 techniques)".
                sb.AppendLine($"\n[{kvp.Key}] ({kvp.Value.Count} techniques)");
                sb.AppendLine(new string('-', 60));
                foreach (var tech in kvp.Value)
                {
                    // Two-space indent, then ID and name, e.g. "  T1059.001: PowerShell"; severity
                    // and platforms are not printed.
                    sb.AppendLine($"  {tech.Id}: {tech.Name}");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Get a count of techniques per tactic
        /// </summary>
        public Dictionary<string, int> GetTacticCounts()
        {
            // Counts come from _tacticMap, so each technique counts once, under the tactic of its
            // own Add call; Reconnaissance maps to 11 and Initial Access to 14. The result uses
            // the default case-sensitive comparer and, unlike GetAllTactics, applies no tactic
            // ordering.
            var counts = new Dictionary<string, int>();
            foreach (var kvp in _tacticMap)
            {
                counts[kvp.Key] = kvp.Value.Count;
            }
            return counts;
        }

        /// <summary>
        /// Ranks tactics for sorting in GetAllTactics and GenerateCoverageMatrix. The switch
        /// compares exact, case-sensitive strings, so only the spellings below get 0 to 13;
        /// anything else, lower-case "execution" included, gets 99 and sorts after every known
        /// tactic.
        /// </summary>
        private int GetTacticOrder(string tactic)
        {
            switch (tactic)
            {
                case "Reconnaissance": return 0;
                case "Resource Development": return 1;
                case "Initial Access": return 2;
                case "Execution": return 3;
                case "Persistence": return 4;
                case "Privilege Escalation": return 5;
                case "Defense Evasion": return 6;
                case "Credential Access": return 7;
                case "Discovery": return 8;
                case "Lateral Movement": return 9;
                case "Collection": return 10;
                case "Command and Control": return 11;
                case "Exfiltration": return 12;
                case "Impact": return 13;
                // All unrecognised names share rank 99. Enumerable.OrderBy is stable, so several
                // such tactics keep the order in which they were enumerated.
                default: return 99;
            }
        }

        /// <summary>
        /// Fills all three maps in one pass over _techniques. It assumes the maps start empty and
        /// the list is complete, and the constructor meets both by calling it once, after
        /// InitializeTechniques.
        /// </summary>
        private void BuildIndices()
        {
            foreach (var tech in _techniques)
            {
                // Uses assignment rather than Add, so a repeated ID overwrites the earlier entry
                // instead of throwing, and GetTechnique then returns the later one.
                _techniqueMap[tech.Id] = tech;

                // Creates a tactic's list the first time the tactic appears, so each list keeps
                // Add order. The first technique's spelling becomes the key, because the comparer
                // treats later spellings that differ only in case as the same key.
                if (!_tacticMap.ContainsKey(tech.Tactic))
                    _tacticMap[tech.Tactic] = new List<MitreAttackTechnique>();
                _tacticMap[tech.Tactic].Add(tech);

                // Build keyword index
                var words = $"{tech.Name} {tech.Description} {tech.Detection}"
                    .ToLowerInvariant()
                    .Split(new[] { ' ', ',', '.', ';', ':', '-', '_', '/', '\\', '(', ')', '[', ']' },
                        StringSplitOptions.RemoveEmptyEntries);

                // Name, description and detection are joined with spaces and split on the same
                // separators MapBehavior uses. For T1136.001, "Monitor Event ID 4720 for new
                // account creation" yields monitor, event, 4720, for, new, account and creation,
                // and the length check drops "id".
                foreach (var word in words)
                {
                    // Words under three characters, such as "id", "by" or "c2", never enter the
                    // index. Common words such as "the", "for" and "and" do pass this check, so a
                    // description using them adds 1 to every technique whose texts contain them.
                    if (word.Length < 3) continue;
                    if (!_keywordIndex.ContainsKey(word))
                        _keywordIndex[word] = new List<string>();
                    // The Contains check keeps each ID once per word, even when the word recurs
                    // across the three texts. "powershell" occurs in the name, description and
                    // detection of T1059.001 yet is listed once, so one occurrence of a token in a
                    // description adds at most 1 to any technique.
                    if (!_keywordIndex[word].Contains(tech.Id))
                        _keywordIndex[word].Add(tech.Id);
                }
            }
        }

        /// <summary>
        /// Appends only to _techniques. The ID, tactic and keyword maps pick an entry up solely
        /// through the later BuildIndices pass.
        /// </summary>
        private void Add(string id, string name, string tactic, string description,
            string detection, ThreatSeverity severity, string[] platforms)
        {
            var tech = new MitreAttackTechnique(id, name, tactic, description, detection, severity);
            // Copies the platform array into a new list, so each technique owns its Platforms
            // list, and changing it cannot alter the shared static arrays or other techniques
            // built from them.
            tech.Platforms = new List<string>(platforms);
            _techniques.Add(tech);
        }

        /// <summary>
        /// Shared platform sets passed to Add. Every call copies the chosen array, so these private
        /// arrays are read but never handed out.
        /// </summary>
        private static readonly string[] AllPlat = new[] { "Windows", "Linux", "macOS", "Cloud", "Network" };
        private static readonly string[] WinLinMac = new[] { "Windows", "Linux", "macOS" };
        private static readonly string[] WinOnly = new[] { "Windows" };
        private static readonly string[] WinLin = new[] { "Windows", "Linux" };
        private static readonly string[] WinMac = new[] { "Windows", "macOS" };
        private static readonly string[] LinMac = new[] { "Linux", "macOS" };
        /// <summary>
        /// CloudOnly marks the few cloud entries, such as T1583.003, T1580, T1530 and T1537.
        /// </summary>
        private static readonly string[] CloudOnly = new[] { "Cloud" };
        private static readonly string[] NetOnly = new[] { "Network" };

        /// <summary>
        /// Fills _techniques in tactic blocks that follow GetTacticOrder's sequence; each call
        /// supplies ID, name, tactic, description, detection text, severity and platform set. Every
        /// name, description and detection string here becomes keyword-index vocabulary, so
        /// rewording changes what MapBehavior matches. A tactic string must keep GetTacticOrder's
        /// exact spelling, or that tactic sorts last.
        /// </summary>
        private void InitializeTechniques()
        {
            // ═══════════════════════════════════════════════════════════════════════
            // RECONNAISSANCE
            // ═══════════════════════════════════════════════════════════════════════

            Add("T1595", "Active Scanning", "Reconnaissance",
                "Adversaries scan victim infrastructure to gather information",
                "Monitor for suspicious network scanning activity", ThreatSeverity.Low, AllPlat);
            // Sub-technique IDs extend the parent ID with a dotted suffix, but no code links the
            // two: T1595.001 is an independent entry, found only by its full ID.
            Add("T1595.001", "Scanning IP Blocks", "Reconnaissance",
                "Scan IP blocks to gather victim network information",
                "Network intrusion detection for port scans", ThreatSeverity.Low, AllPlat);
            Add("T1595.002", "Vulnerability Scanning", "Reconnaissance",
                "Scan for vulnerabilities on victim systems",
                "Monitor for vulnerability scanner signatures", ThreatSeverity.Medium, AllPlat);
            Add("T1592", "Gather Victim Host Information", "Reconnaissance",
                "Gather information about victim hosts",
                "Monitor for information gathering attempts", ThreatSeverity.Low, AllPlat);
            Add("T1589", "Gather Victim Identity Information", "Reconnaissance",
                "Gather victim identity information such as credentials",
                "Monitor for credential harvesting", ThreatSeverity.Medium, AllPlat);
            Add("T1590", "Gather Victim Network Information", "Reconnaissance",
                "Gather victim network information",
                "Monitor DNS and WHOIS queries", ThreatSeverity.Low, AllPlat);
            Add("T1591", "Gather Victim Org Information", "Reconnaissance",
                "Gather organizational information about the victim",
                "Monitor for OSINT collection", ThreatSeverity.Low, AllPlat);
            Add("T1598", "Phishing for Information", "Reconnaissance",
                "Send phishing messages to gather information",
                "Monitor email for reconnaissance phishing", ThreatSeverity.Medium, AllPlat);
            Add("T1597", "Search Closed Sources", "Reconnaissance",
                "Search closed sources for victim information",
                "Monitor dark web and threat intel feeds", ThreatSeverity.Low, AllPlat);
            // The detection text is indexed word by word, so "shodan", "censys" and "etc" each
            // become keys, and a description mentioning Shodan scores this technique 1.
            Add("T1596", "Search Open Technical Databases", "Reconnaissance",
                "Search open technical databases for victim info",
                "Monitor for queries to Shodan, Censys, etc.", ThreatSeverity.Low, AllPlat);
            // The name bonus needs "search open websites/domains" verbatim, slash included, while
            // tokenizing splits the name into separate "websites" and "domains" keys.
            Add("T1593", "Search Open Websites/Domains", "Reconnaissance",
                "Search websites and domains for victim info",
                "Monitor for social media scraping", ThreatSeverity.Low, AllPlat);

            // ═══════════════════════════════════════════════════════════════════════
            // RESOURCE DEVELOPMENT
            // ═══════════════════════════════════════════════════════════════════════

            Add("T1583", "Acquire Infrastructure", "Resource Development",
                "Acquire infrastructure for operations",
                "Monitor for newly registered domains", ThreatSeverity.Low, AllPlat);
            // The short name "Domains" means any description containing that substring,
            // "subdomains" included, gives this entry the 5-point name bonus.
            Add("T1583.001", "Domains", "Resource Development",
                "Register domains for operations",
                "Monitor for suspicious domain registrations", ThreatSeverity.Low, AllPlat);
            // Platforms are stored on each technique but play no part in lookup or scoring in this
            // class.
            Add("T1583.003", "Virtual Private Server", "Resource Development",
                "Rent VPS for staging operations",
                "Monitor for suspicious cloud infrastructure", ThreatSeverity.Low, CloudOnly);
            Add("T1584", "Compromise Infrastructure", "Resource Development",
                "Compromise third-party infrastructure",
                "Monitor for infrastructure compromise indicators", ThreatSeverity.Medium, AllPlat);
            Add("T1587", "Develop Capabilities", "Resource Development",
                "Build malware, exploits, and tools",
                "Analyze malware for custom development indicators", ThreatSeverity.Medium, AllPlat);
            // Named just "Malware", so any description containing that word adds 5 here, on top of
            // the keyword hits of the many other entries whose texts use it.
            Add("T1587.001", "Malware", "Resource Development",
                "Develop custom malware for operations",
                "Static and dynamic analysis of malware samples", ThreatSeverity.High, AllPlat);
            Add("T1588", "Obtain Capabilities", "Resource Development",
                "Obtain tools, exploits, and malware",
                "Monitor underground markets for tool sales", ThreatSeverity.Medium, AllPlat);
            Add("T1585", "Establish Accounts", "Resource Development",
                "Create accounts for operations",
                "Monitor for fake social media and email accounts", ThreatSeverity.Low, AllPlat);
            Add("T1586", "Compromise Accounts", "Resource Development",
                "Compromise existing accounts",
                "Monitor for account takeover indicators", ThreatSeverity.Medium, AllPlat);

            // ═══════════════════════════════════════════════════════════════════════
            // INITIAL ACCESS
            // ═══════════════════════════════════════════════════════════════════════

            Add("T1189", "Drive-by Compromise", "Initial Access",
                "Gain access through user visiting compromised website",
                "Monitor browser process for exploit behavior", ThreatSeverity.High, WinLinMac);
            // One of the Critical entries. Severity is stored on each technique, but no method
            // here filters or ranks by it.
            Add("T1190", "Exploit Public-Facing Application", "Initial Access",
                "Exploit vulnerability in internet-facing application",
                "Monitor application logs for exploitation attempts", ThreatSeverity.Critical, AllPlat);
            Add("T1133", "External Remote Services", "Initial Access",
                "Leverage external remote services for access",
                "Monitor remote access service authentication logs", ThreatSeverity.High, WinLinMac);
            Add("T1200", "Hardware Additions", "Initial Access",
                "Introduce hardware to gain access",
                "Monitor for unauthorized hardware devices", ThreatSeverity.High, WinLinMac);
            Add("T1566", "Phishing", "Initial Access",
                "Send phishing messages to gain access",
                "Monitor email for phishing indicators", ThreatSeverity.High, WinLinMac);
            Add("T1566.001", "Spearphishing Attachment", "Initial Access",
                "Send targeted email with malicious attachment",
                "Monitor email attachments for malicious content", ThreatSeverity.High, WinLinMac);
            Add("T1566.002", "Spearphishing Link", "Initial Access",
                "Send targeted email with malicious link",
                "Monitor email links and URL reputation", ThreatSeverity.High, WinLinMac);
            Add("T1566.003", "Spearphishing via Service", "Initial Access",
                "Use third-party services for spearphishing",
                "Monitor social media and messaging platforms", ThreatSeverity.High, WinLinMac);
            // "usb" has three letters and appears in no other entry, so a description mentioning
            // USB scores this entry 1 from that word.
            Add("T1091", "Replication Through Removable Media", "Initial Access",
                "Spread malware via USB drives",
                "Monitor removable media for autorun and suspicious files", ThreatSeverity.High, WinOnly);
            Add("T1195", "Supply Chain Compromise", "Initial Access",
                "Compromise supply chain to distribute malware",
                "Verify software integrity and supply chain", ThreatSeverity.Critical, WinLinMac);
            Add("T1195.001", "Compromise Software Dependencies", "Initial Access",
                "Compromise software dependencies and libraries",
                "Monitor package managers and dependency integrity", ThreatSeverity.Critical, WinLinMac);
            Add("T1195.002", "Compromise Software Supply Chain", "Initial Access",
                "Compromise the software build and distribution",
                "Verify build pipeline integrity", ThreatSeverity.Critical, WinLinMac);
            Add("T1199", "Trusted Relationship", "Initial Access",
                "Abuse trusted third-party relationship",
                "Monitor third-party access and authentication", ThreatSeverity.High, WinLinMac);
            Add("T1078", "Valid Accounts", "Initial Access",
                "Use stolen or default credentials",
                "Monitor for anomalous account usage", ThreatSeverity.High, AllPlat);

            // ═══════════════════════════════════════════════════════════════════════
            // EXECUTION
            // ═══════════════════════════════════════════════════════════════════════

            Add("T1059", "Command and Scripting Interpreter", "Execution",
                "Use command-line interface or scripts",
                "Monitor process creation and command-line arguments", ThreatSeverity.High, WinLinMac);
            // This is the only entry whose texts contain "powershell", so that key maps to
            // T1059.001 alone.
            Add("T1059.001", "PowerShell", "Execution",
                "Execute commands and scripts via PowerShell",
                "Monitor PowerShell script block logging and transcription", ThreatSeverity.High, WinOnly);
            // The "cmd.exe" in both texts splits into "cmd" and "exe". "exe" is shared by every
            // entry whose text names an .exe file, so that token adds 1 to each of them.
            Add("T1059.003", "Windows Command Shell", "Execution",
                "Execute commands via cmd.exe",
                "Monitor cmd.exe process creation and arguments", ThreatSeverity.High, WinOnly);
            Add("T1059.004", "Unix Shell", "Execution",
                "Execute commands via bash or sh",
                "Monitor shell command execution and scripts", ThreatSeverity.High, LinMac);
            Add("T1059.005", "Visual Basic", "Execution",
                "Execute VBScript or VBA macros",
                "Monitor for wscript/cscript process creation", ThreatSeverity.High, WinOnly);
            Add("T1059.006", "Python", "Execution",
                "Execute Python scripts",
                "Monitor for python process creation", ThreatSeverity.Medium, WinLinMac);
            Add("T1059.007", "JavaScript", "Execution",
                "Execute JavaScript via WScript or Node",
                "Monitor for script host processes", ThreatSeverity.High, WinLinMac);
            Add("T1203", "Exploitation for Client Execution", "Execution",
                "Exploit software vulnerability for code execution",
                "Monitor for exploit behavior in client applications", ThreatSeverity.Critical, WinLinMac);
            Add("T1559", "Inter-Process Communication", "Execution",
                "Use IPC mechanisms for execution",
                "Monitor for unusual IPC activity", ThreatSeverity.Medium, WinLinMac);
            Add("T1559.001", "Component Object Model", "Execution",
                "Use COM for code execution",
                "Monitor COM object creation and scripting", ThreatSeverity.Medium, WinOnly);
            Add("T1559.002", "Dynamic Data Exchange", "Execution",
                "Use DDE for code execution in documents",
                "Monitor Office documents for DDE links", ThreatSeverity.High, WinOnly);
            Add("T1106", "Native API", "Execution",
                "Use native OS API for execution",
                "Monitor API calls such as CreateProcess, NtCreateThread", ThreatSeverity.Medium, WinLinMac);
            Add("T1053", "Scheduled Task/Job", "Execution",
                "Create scheduled tasks for execution",
                "Monitor scheduled task creation and modification", ThreatSeverity.High, WinLinMac);
            // T1053's name "Scheduled Task/Job" contains this name, so "scheduled task/job" in a
            // description boosts both entries, while "scheduled task" alone boosts only this one.
            Add("T1053.005", "Scheduled Task", "Execution",
                "Create Windows scheduled tasks",
                "Monitor schtasks.exe and Task Scheduler events", ThreatSeverity.High, WinOnly);
            // Named "Cron", so the substring test gives the name bonus to any text containing it,
            // "crontab" included.
            Add("T1053.003", "Cron", "Execution",
                "Use cron jobs for execution",
                "Monitor crontab modifications", ThreatSeverity.High, LinMac);
            Add("T1129", "Shared Modules", "Execution",
                "Load shared modules for execution",
                "Monitor DLL loading via LoadLibrary calls", ThreatSeverity.Medium, WinOnly);
            Add("T1204", "User Execution", "Execution",
                "Rely on user to execute malicious content",
                "Monitor for suspicious file execution by users", ThreatSeverity.High, WinLinMac);
            Add("T1204.001", "Malicious Link", "Execution",
                "User clicks malicious link",
                "Monitor for browser-initiated downloads and execution", ThreatSeverity.High, WinLinMac);
            Add("T1204.002", "Malicious File", "Execution",
                "User opens malicious file",
                "Monitor for suspicious file opens from email or downloads", ThreatSeverity.High, WinLinMac);
            // T1546.003's name begins with this whole name, so a text containing "windows
            // management instrumentation event subscription" earns both entries the 5-point bonus.
            Add("T1047", "Windows Management Instrumentation", "Execution",
                "Use WMI for execution",
                "Monitor WMI process creation and event subscriptions", ThreatSeverity.High, WinOnly);

            // ═══════════════════════════════════════════════════════════════════════
            // PERSISTENCE
            // ═══════════════════════════════════════════════════════════════════════

            Add("T1098", "Account Manipulation", "Persistence",
                "Manipulate accounts to maintain access",
                "Monitor account modification events", ThreatSeverity.High, AllPlat);
            Add("T1547", "Boot or Logon Autostart Execution", "Persistence",
                "Configure system to run malware at boot or logon",
                "Monitor autostart locations in registry and file system", ThreatSeverity.High, WinLinMac);
            Add("T1547.001", "Registry Run Keys / Startup Folder", "Persistence",
                "Add entries to registry Run keys or Startup folder",
                "Monitor Run key modifications and Startup folder changes", ThreatSeverity.High, WinOnly);
            Add("T1547.004", "Winlogon Helper DLL", "Persistence",
                "Modify Winlogon registry entries",
                "Monitor Winlogon registry key modifications", ThreatSeverity.High, WinOnly);
            Add("T1547.005", "Security Support Provider", "Persistence",
                "Register malicious SSP DLL",
                "Monitor SSP DLL registry entries", ThreatSeverity.Critical, WinOnly);
            Add("T1547.009", "Shortcut Modification", "Persistence",
                "Modify shortcuts for persistence",
                "Monitor LNK file modifications", ThreatSeverity.Medium, WinOnly);
            Add("T1547.012", "Print Processors", "Persistence",
                "Register malicious print processor",
                "Monitor print processor registry entries", ThreatSeverity.High, WinOnly);
            Add("T1037", "Boot or Logon Initialization Scripts", "Persistence",
                "Use logon scripts for persistence",
                "Monitor logon script registry and GPO entries", ThreatSeverity.High, WinLinMac);
            Add("T1176", "Browser Extensions", "Persistence",
                "Install malicious browser extensions",
                "Monitor browser extension installations", ThreatSeverity.Medium, WinLinMac);
            Add("T1554", "Compromise Client Software Binary", "Persistence",
                "Modify client software for persistence",
                "Monitor client software binary integrity", ThreatSeverity.High, WinLinMac);
            Add("T1136", "Create Account", "Persistence",
                "Create new accounts for persistence",
                "Monitor account creation events", ThreatSeverity.High, AllPlat);
            // Its detection text carries "4720", so a bare event number in a description is a
            // 1-point hit for this entry alone. Its name repeats T1087.001's under Discovery.
            Add("T1136.001", "Local Account", "Persistence",
                "Create local account",
                "Monitor Event ID 4720 for new account creation", ThreatSeverity.High, WinLinMac);
            Add("T1543", "Create or Modify System Process", "Persistence",
                "Create or modify system processes",
                "Monitor service and daemon creation", ThreatSeverity.High, WinLinMac);
            // The "7045" in its detection text maps that event number to this entry alone.
            Add("T1543.003", "Windows Service", "Persistence",
                "Create or modify Windows services",
                "Monitor service creation via Event ID 7045", ThreatSeverity.High, WinOnly);
            Add("T1546", "Event Triggered Execution", "Persistence",
                "Use event triggers for persistence",
                "Monitor WMI subscriptions and event triggers", ThreatSeverity.High, WinLinMac);
            Add("T1546.001", "Change Default File Association", "Persistence",
                "Modify file associations for execution",
                "Monitor file association registry changes", ThreatSeverity.Medium, WinOnly);
            Add("T1546.003", "Windows Management Instrumentation Event Subscription", "Persistence",
                "Create WMI event subscriptions",
                "Monitor WMI event filter and consumer bindings", ThreatSeverity.High, WinOnly);
            // Comma, space and '.' separators split "sethc.exe, utilman.exe" into "sethc", "exe"
            // and "utilman".
            Add("T1546.008", "Accessibility Features", "Persistence",
                "Replace accessibility executables",
                "Monitor for modifications to sethc.exe, utilman.exe", ThreatSeverity.Critical, WinOnly);
            Add("T1546.015", "Component Object Model Hijacking", "Persistence",
                "Hijack COM objects for persistence",
                "Monitor CLSID registry modifications", ThreatSeverity.High, WinOnly);
            Add("T1574", "Hijack Execution Flow", "Persistence",
                "Hijack the way programs load code",
                "Monitor DLL loading paths and search order", ThreatSeverity.High, WinLinMac);
            Add("T1574.001", "DLL Search Order Hijacking", "Persistence",
                "Exploit DLL search order for loading",
                "Monitor for DLLs loaded from unexpected locations", ThreatSeverity.High, WinOnly);
            Add("T1574.002", "DLL Side-Loading", "Persistence",
                "Load malicious DLL via legitimate program",
                "Monitor for DLLs loaded alongside legitimate executables", ThreatSeverity.High, WinOnly);
            Add("T1574.011", "Services Registry Permissions Weakness", "Persistence",
                "Exploit weak service registry permissions",
                "Monitor service registry key ACL changes", ThreatSeverity.High, WinOnly);
            Add("T1505", "Server Software Component", "Persistence",
                "Install malicious server software components",
                "Monitor web server directories for new files", ThreatSeverity.High, WinLinMac);
            Add("T1505.003", "Web Shell", "Persistence",
                "Install web shell on web server",
                "Monitor web server directories for script files", ThreatSeverity.Critical, WinLinMac);

            // ═══════════════════════════════════════════════════════════════════════
            // PRIVILEGE ESCALATION
            // ═══════════════════════════════════════════════════════════════════════

            Add("T1548", "Abuse Elevation Control Mechanism", "Privilege Escalation",
                "Bypass elevation controls",
                "Monitor for UAC bypass techniques", ThreatSeverity.High, WinLinMac);
            Add("T1548.002", "Bypass User Account Control", "Privilege Escalation",
                "Bypass Windows UAC",
                "Monitor for known UAC bypass techniques", ThreatSeverity.High, WinOnly);
            Add("T1134", "Access Token Manipulation", "Privilege Escalation",
                "Manipulate access tokens for privilege escalation",
                "Monitor for token manipulation API calls", ThreatSeverity.High, WinOnly);
            Add("T1134.001", "Token Impersonation/Theft", "Privilege Escalation",
                "Steal or impersonate tokens",
                "Monitor for DuplicateToken and ImpersonateLoggedOnUser calls", ThreatSeverity.High, WinOnly);
            Add("T1068", "Exploitation for Privilege Escalation", "Privilege Escalation",
                "Exploit vulnerability for privilege escalation",
                "Monitor for exploit behavior and kernel crashes", ThreatSeverity.Critical, WinLinMac);
            Add("T1484", "Domain Policy Modification", "Privilege Escalation",
                "Modify domain policy settings",
                "Monitor Group Policy modifications", ThreatSeverity.Critical, WinOnly);
            // Its detection words "remote" and "thread" also occur in T1055.002's detection text,
            // so a description using them scores both entries, and any others that list the words.
            Add("T1055", "Process Injection", "Privilege Escalation",
                "Inject code into processes",
                "Monitor for remote thread creation and memory writes", ThreatSeverity.Critical, WinLinMac);
            Add("T1055.001", "Dynamic-link Library Injection", "Privilege Escalation",
                "Inject DLL into another process",
                "Monitor for LoadLibrary in remote processes", ThreatSeverity.Critical, WinOnly);
            Add("T1055.002", "Portable Executable Injection", "Privilege Escalation",
                "Inject PE into another process memory",
                "Monitor for WriteProcessMemory and remote thread creation", ThreatSeverity.Critical, WinOnly);
            Add("T1055.003", "Thread Execution Hijacking", "Privilege Escalation",
                "Hijack existing thread for code execution",
                "Monitor for SuspendThread and SetThreadContext calls", ThreatSeverity.Critical, WinOnly);
            Add("T1055.004", "Asynchronous Procedure Call", "Privilege Escalation",
                "Queue APC to inject code",
                "Monitor for QueueUserAPC calls", ThreatSeverity.Critical, WinOnly);
            // Words such as "suspended" and "state" enter the index only through this entry's
            // detection text.
            Add("T1055.012", "Process Hollowing", "Privilege Escalation",
                "Replace process memory with malicious code",
                "Monitor for process creation in suspended state followed by memory writes", ThreatSeverity.Critical, WinOnly);

            // ═══════════════════════════════════════════════════════════════════════
            // DEFENSE EVASION
            // ═══════════════════════════════════════════════════════════════════════

            Add("T1140", "Deobfuscate/Decode Files or Information", "Defense Evasion",
                "Deobfuscate or decode data",
                "Monitor for certutil, base64, and decoding utilities", ThreatSeverity.Medium, WinLinMac);
            Add("T1070", "Indicator Removal", "Defense Evasion",
                "Remove indicators of compromise",
                "Monitor for log clearing and file deletion", ThreatSeverity.High, WinLinMac);
            // The split also breaks on '(' and ')', so "Event ID 1102 (log cleared)" indexes
            // "1102", "log" and "cleared".
            Add("T1070.001", "Clear Windows Event Logs", "Defense Evasion",
                "Clear Windows event logs",
                "Monitor for Event ID 1102 (log cleared)", ThreatSeverity.Critical, WinOnly);
            Add("T1070.003", "Clear Command History", "Defense Evasion",
                "Clear command history files",
                "Monitor for deletion of history files", ThreatSeverity.High, WinLinMac);
            Add("T1070.004", "File Deletion", "Defense Evasion",
                "Delete files to remove evidence",
                "Monitor for mass file deletion", ThreatSeverity.Medium, WinLinMac);
            Add("T1070.006", "Timestomp", "Defense Evasion",
                "Modify file timestamps",
                "Monitor for SetFileTime API calls", ThreatSeverity.High, WinLinMac);
            Add("T1036", "Masquerading", "Defense Evasion",
                "Disguise malicious artifacts as legitimate",
                "Monitor for processes with legitimate names in unusual locations", ThreatSeverity.High, WinLinMac);
            Add("T1036.003", "Rename System Utilities", "Defense Evasion",
                "Rename system utilities to evade detection",
                "Monitor for known utility hashes with unexpected names", ThreatSeverity.High, WinLinMac);
            Add("T1036.005", "Match Legitimate Name or Location", "Defense Evasion",
                "Use legitimate names in unusual locations",
                "Compare process paths against known legitimate locations", ThreatSeverity.High, WinLinMac);
            Add("T1027", "Obfuscated Files or Information", "Defense Evasion",
                "Obfuscate files or information to evade detection",
                "Monitor for encoded or encrypted payloads", ThreatSeverity.High, WinLinMac);
            Add("T1027.001", "Binary Padding", "Defense Evasion",
                "Pad binary to change hash",
                "Monitor for unusually large executables", ThreatSeverity.Medium, WinLinMac);
            Add("T1027.002", "Software Packing", "Defense Evasion",
                "Pack executables to evade detection",
                "Detect packed executables via entropy analysis", ThreatSeverity.High, WinLinMac);
            Add("T1027.005", "Indicator Removal from Tools", "Defense Evasion",
                "Remove indicators from tools",
                "Monitor for tool modifications", ThreatSeverity.Medium, WinLinMac);
            Add("T1218", "System Binary Proxy Execution", "Defense Evasion",
                "Use signed binaries to proxy execution",
                "Monitor for LOLBins execution", ThreatSeverity.High, WinOnly);
            Add("T1218.001", "Compiled HTML File", "Defense Evasion",
                "Use hh.exe to execute compiled HTML",
                "Monitor for hh.exe execution", ThreatSeverity.High, WinOnly);
            // A description containing only "cmstp.exe" scores 7 here: 1 for the "cmstp" token, 1
            // for "exe", and 5 because the name "cmstp" is a substring of the text.
            Add("T1218.003", "CMSTP", "Defense Evasion",
                "Use CMSTP.exe to execute commands",
                "Monitor for CMSTP.exe execution", ThreatSeverity.High, WinOnly);
            Add("T1218.004", "InstallUtil", "Defense Evasion",
                "Use InstallUtil.exe for code execution",
                "Monitor for InstallUtil.exe execution", ThreatSeverity.High, WinOnly);
            Add("T1218.005", "Mshta", "Defense Evasion",
                "Use mshta.exe to execute scripts",
                "Monitor for mshta.exe execution", ThreatSeverity.High, WinOnly);
            Add("T1218.010", "Regsvr32", "Defense Evasion",
                "Use regsvr32.exe for code execution",
                "Monitor for regsvr32.exe execution with unusual arguments", ThreatSeverity.High, WinOnly);
            Add("T1218.011", "Rundll32", "Defense Evasion",
                "Use rundll32.exe for code execution",
                "Monitor for rundll32.exe with suspicious DLL paths", ThreatSeverity.High, WinOnly);
            Add("T1562", "Impair Defenses", "Defense Evasion",
                "Disable or modify security tools",
                "Monitor for security tool process termination", ThreatSeverity.Critical, WinLinMac);
            Add("T1562.001", "Disable or Modify Tools", "Defense Evasion",
                "Disable security tools",
                "Monitor for security software being stopped or uninstalled", ThreatSeverity.Critical, WinLinMac);
            Add("T1562.004", "Disable or Modify System Firewall", "Defense Evasion",
                "Disable or modify firewall rules",
                "Monitor for firewall rule modifications", ThreatSeverity.High, WinLinMac);
            Add("T1112", "Modify Registry", "Defense Evasion",
                "Modify registry to hide artifacts",
                "Monitor registry modifications in security-related keys", ThreatSeverity.High, WinOnly);
            // The parent is filed under Defense Evasion while its child T1550.001 is under Lateral
            // Movement, so the two appear in different tactic groups.
            Add("T1550", "Use Alternate Authentication Material", "Defense Evasion",
                "Use alternate authentication like tickets or hashes",
                "Monitor for pass-the-hash and pass-the-ticket attacks", ThreatSeverity.Critical, WinLinMac);
            Add("T1550.002", "Pass the Hash", "Defense Evasion",
                "Use NTLM hash for authentication",
                "Monitor for NTLM authentication with unusual patterns", ThreatSeverity.Critical, WinOnly);
            Add("T1550.003", "Pass the Ticket", "Defense Evasion",
                "Use Kerberos tickets for authentication",
                "Monitor for Kerberos ticket reuse", ThreatSeverity.Critical, WinOnly);
            Add("T1497", "Virtualization/Sandbox Evasion", "Defense Evasion",
                "Detect and evade virtualization and sandboxes",
                "Monitor for VM detection queries", ThreatSeverity.Medium, WinLinMac);
            Add("T1220", "XSL Script Processing", "Defense Evasion",
                "Use XSL scripts for code execution",
                "Monitor for msxsl.exe and WMIC XSL execution", ThreatSeverity.High, WinOnly);
            Add("T1564", "Hide Artifacts", "Defense Evasion",
                "Hide files, directories, or other artifacts",
                "Monitor for hidden file and ADS creation", ThreatSeverity.Medium, WinLinMac);
            Add("T1564.001", "Hidden Files and Directories", "Defense Evasion",
                "Set file attributes to hidden",
                "Monitor for attrib.exe and hidden file creation", ThreatSeverity.Medium, WinLinMac);
            Add("T1564.004", "NTFS File Attributes", "Defense Evasion",
                "Use NTFS alternate data streams",
                "Monitor for ADS creation and access", ThreatSeverity.High, WinOnly);

            // ═══════════════════════════════════════════════════════════════════════
            // CREDENTIAL ACCESS
            // ═══════════════════════════════════════════════════════════════════════

            Add("T1110", "Brute Force", "Credential Access",
                "Attempt to gain credentials through brute force",
                "Monitor for multiple failed authentication attempts", ThreatSeverity.High, AllPlat);
            Add("T1110.001", "Password Guessing", "Credential Access",
                "Guess passwords for accounts",
                "Monitor for multiple failed logon attempts", ThreatSeverity.High, AllPlat);
            Add("T1110.002", "Password Cracking", "Credential Access",
                "Crack password hashes offline",
                "Monitor for credential dumping followed by cracking", ThreatSeverity.High, AllPlat);
            Add("T1110.003", "Password Spraying", "Credential Access",
                "Try common passwords against many accounts",
                "Monitor for single password against multiple accounts", ThreatSeverity.High, AllPlat);
            Add("T1003", "OS Credential Dumping", "Credential Access",
                "Dump credentials from the operating system",
                "Monitor for LSASS access and credential dump tools", ThreatSeverity.Critical, WinLinMac);
            Add("T1003.001", "LSASS Memory", "Credential Access",
                "Dump LSASS process memory for credentials",
                "Monitor for LSASS memory access via MiniDump", ThreatSeverity.Critical, WinOnly);
            Add("T1003.002", "Security Account Manager", "Credential Access",
                "Extract credentials from SAM database",
                "Monitor for SAM registry hive access", ThreatSeverity.Critical, WinOnly);
            // A text mentioning "ntds.dit" scores 7 here: 1 each for the "ntds" and "dit" tokens
            // plus 5 for the name substring.
            Add("T1003.003", "NTDS", "Credential Access",
                "Extract credentials from NTDS.dit",
                "Monitor for ntdsutil.exe and volume shadow copy access", ThreatSeverity.Critical, WinOnly);
            Add("T1003.004", "LSA Secrets", "Credential Access",
                "Dump LSA secrets from registry",
                "Monitor for LSA secret registry access", ThreatSeverity.Critical, WinOnly);
            Add("T1003.006", "DCSync", "Credential Access",
                "Simulate domain controller replication to extract credentials",
                "Monitor for replication requests from non-DC machines", ThreatSeverity.Critical, WinOnly);
            Add("T1555", "Credentials from Password Stores", "Credential Access",
                "Access credentials stored in password managers",
                "Monitor for access to credential store files", ThreatSeverity.High, WinLinMac);
            Add("T1555.003", "Credentials from Web Browsers", "Credential Access",
                "Extract saved credentials from web browsers",
                "Monitor for access to browser credential files", ThreatSeverity.High, WinLinMac);
            Add("T1056", "Input Capture", "Credential Access",
                "Capture user input to obtain credentials",
                "Monitor for keylogger behavior and API hooking", ThreatSeverity.High, WinLinMac);
            Add("T1056.001", "Keylogging", "Credential Access",
                "Log keystrokes to capture credentials",
                "Monitor for SetWindowsHookEx and GetAsyncKeyState calls", ThreatSeverity.High, WinLinMac);
            // The name bonus needs the hyphens of "adversary-in-the-middle" in the text.
            // Tokenizing yields "adversary", "the" and "middle" and drops "in".
            Add("T1557", "Adversary-in-the-Middle", "Credential Access",
                "Position between victim and resource to intercept traffic",
                "Monitor for ARP spoofing and LLMNR poisoning", ThreatSeverity.Critical, WinLinMac);
            Add("T1558", "Steal or Forge Kerberos Tickets", "Credential Access",
                "Steal or forge Kerberos tickets",
                "Monitor for anomalous Kerberos ticket requests", ThreatSeverity.Critical, WinOnly);
            Add("T1558.003", "Kerberoasting", "Credential Access",
                "Request service tickets for cracking",
                "Monitor for abnormal TGS requests", ThreatSeverity.High, WinOnly);
            Add("T1552", "Unsecured Credentials", "Credential Access",
                "Search for unsecured credentials",
                "Monitor for file access to credential stores", ThreatSeverity.High, WinLinMac);
            Add("T1552.001", "Credentials In Files", "Credential Access",
                "Search files for stored credentials",
                "Monitor for access to known credential file paths", ThreatSeverity.High, WinLinMac);
            Add("T1552.006", "Group Policy Preferences", "Credential Access",
                "Obtain credentials from Group Policy Preferences",
                "Monitor for access to SYSVOL GPP XML files", ThreatSeverity.High, WinOnly);

            // ═══════════════════════════════════════════════════════════════════════
            // DISCOVERY
            // ═══════════════════════════════════════════════════════════════════════

            Add("T1087", "Account Discovery", "Discovery",
                "Enumerate accounts on a system",
                "Monitor for net user, whoami commands", ThreatSeverity.Medium, WinLinMac);
            // Same name as T1136.001 under Persistence. GetTechnique distinguishes them only by
            // ID, and a description containing "local account" boosts both.
            Add("T1087.001", "Local Account", "Discovery",
                "Enumerate local accounts",
                "Monitor for net user and local account enumeration", ThreatSeverity.Medium, WinLinMac);
            Add("T1087.002", "Domain Account", "Discovery",
                "Enumerate domain accounts",
                "Monitor for net user /domain commands", ThreatSeverity.Medium, WinOnly);
            Add("T1010", "Application Window Discovery", "Discovery",
                "List open application windows",
                "Monitor for window enumeration API calls", ThreatSeverity.Low, WinOnly);
            Add("T1217", "Browser Information Discovery", "Discovery",
                "Enumerate browser data and bookmarks",
                "Monitor for browser data file access", ThreatSeverity.Low, WinLinMac);
            Add("T1580", "Cloud Infrastructure Discovery", "Discovery",
                "Discover cloud infrastructure resources",
                "Monitor cloud API calls for enumeration", ThreatSeverity.Medium, CloudOnly);
            Add("T1482", "Domain Trust Discovery", "Discovery",
                "Enumerate domain trust relationships",
                "Monitor for nltest and domain trust queries", ThreatSeverity.Medium, WinOnly);
            Add("T1083", "File and Directory Discovery", "Discovery",
                "Enumerate files and directories",
                "Monitor for recursive directory listing", ThreatSeverity.Low, WinLinMac);
            Add("T1046", "Network Service Discovery", "Discovery",
                "Scan network for services",
                "Monitor for port scanning activity", ThreatSeverity.Medium, WinLinMac);
            Add("T1135", "Network Share Discovery", "Discovery",
                "Enumerate network shares",
                "Monitor for net share and net view commands", ThreatSeverity.Medium, WinLinMac);
            Add("T1040", "Network Sniffing", "Discovery",
                "Capture network traffic",
                "Monitor for promiscuous mode and packet capture tools", ThreatSeverity.High, WinLinMac);
            Add("T1120", "Peripheral Device Discovery", "Discovery",
                "Discover peripheral devices",
                "Monitor for device enumeration queries", ThreatSeverity.Low, WinLinMac);
            Add("T1069", "Permission Groups Discovery", "Discovery",
                "Enumerate permission groups",
                "Monitor for group membership queries", ThreatSeverity.Medium, WinLinMac);
            Add("T1057", "Process Discovery", "Discovery",
                "List running processes",
                "Monitor for tasklist and ps commands", ThreatSeverity.Low, WinLinMac);
            Add("T1012", "Query Registry", "Discovery",
                "Query registry for system information",
                "Monitor for reg query commands", ThreatSeverity.Low, WinOnly);
            Add("T1018", "Remote System Discovery", "Discovery",
                "Enumerate remote systems on network",
                "Monitor for net view and ping sweep commands", ThreatSeverity.Medium, WinLinMac);
            Add("T1518", "Software Discovery", "Discovery",
                "Enumerate installed software",
                "Monitor for software enumeration commands", ThreatSeverity.Low, WinLinMac);
            Add("T1082", "System Information Discovery", "Discovery",
                "Gather system information",
                "Monitor for systeminfo and uname commands", ThreatSeverity.Low, WinLinMac);
            Add("T1016", "System Network Configuration Discovery", "Discovery",
                "Gather network configuration",
                "Monitor for ipconfig and ifconfig commands", ThreatSeverity.Low, WinLinMac);
            Add("T1049", "System Network Connections Discovery", "Discovery",
                "Enumerate network connections",
                "Monitor for netstat commands", ThreatSeverity.Low, WinLinMac);
            // The '/' splits the name into separate "owner" and "user" keys; "user" is shared with
            // many account-related entries.
            Add("T1033", "System Owner/User Discovery", "Discovery",
                "Identify system owner or current user",
                "Monitor for whoami commands", ThreatSeverity.Low, WinLinMac);
            Add("T1007", "System Service Discovery", "Discovery",
                "List system services",
                "Monitor for sc query and service enumeration", ThreatSeverity.Low, WinLinMac);
            Add("T1124", "System Time Discovery", "Discovery",
                "Query system time",
                "Monitor for time commands", ThreatSeverity.Low, WinLinMac);

            // ═══════════════════════════════════════════════════════════════════════
            // LATERAL MOVEMENT
            // ═══════════════════════════════════════════════════════════════════════

            Add("T1210", "Exploitation of Remote Services", "Lateral Movement",
                "Exploit remote services for lateral movement",
                "Monitor for exploit behavior against internal services", ThreatSeverity.Critical, WinLinMac);
            Add("T1534", "Internal Spearphishing", "Lateral Movement",
                "Use internal accounts for spearphishing",
                "Monitor for phishing from internal accounts", ThreatSeverity.High, WinLinMac);
            Add("T1570", "Lateral Tool Transfer", "Lateral Movement",
                "Transfer tools between internal systems",
                "Monitor for file transfers between internal hosts", ThreatSeverity.Medium, WinLinMac);
            Add("T1563", "Remote Service Session Hijacking", "Lateral Movement",
                "Hijack existing remote sessions",
                "Monitor for session hijacking indicators", ThreatSeverity.High, WinLinMac);
            Add("T1021", "Remote Services", "Lateral Movement",
                "Use remote services for lateral movement",
                "Monitor for unusual remote service usage", ThreatSeverity.High, WinLinMac);
            // Both the full name and "RDP" in the other texts are indexed, so either form scores
            // this entry, and only the full name earns the bonus.
            Add("T1021.001", "Remote Desktop Protocol", "Lateral Movement",
                "Use RDP for lateral movement",
                "Monitor for RDP connections from unusual sources", ThreatSeverity.High, WinOnly);
            Add("T1021.002", "SMB/Windows Admin Shares", "Lateral Movement",
                "Use SMB shares for lateral movement",
                "Monitor for admin share access from unusual sources", ThreatSeverity.High, WinOnly);
            Add("T1021.003", "Distributed Component Object Model", "Lateral Movement",
                "Use DCOM for remote execution",
                "Monitor for DCOM lateral movement indicators", ThreatSeverity.High, WinOnly);
            // Named "SSH" and limited to LinMac; any text containing "ssh", "sshd" included, gets
            // the name bonus.
            Add("T1021.004", "SSH", "Lateral Movement",
                "Use SSH for lateral movement",
                "Monitor for SSH connections between internal hosts", ThreatSeverity.Medium, LinMac);
            Add("T1021.006", "Windows Remote Management", "Lateral Movement",
                "Use WinRM for remote execution",
                "Monitor for WinRM connections", ThreatSeverity.High, WinOnly);
            Add("T1080", "Taint Shared Content", "Lateral Movement",
                "Taint shared content for lateral movement",
                "Monitor shared directories for suspicious modifications", ThreatSeverity.High, WinLinMac);
            // Filed under Lateral Movement with all five platforms, so it counts toward that
            // tactic in GetTacticCounts and the matrix, not toward its parent's tactic.
            Add("T1550.001", "Application Access Token", "Lateral Movement",
                "Use stolen application access tokens",
                "Monitor for access token misuse", ThreatSeverity.High, AllPlat);

            // ═══════════════════════════════════════════════════════════════════════
            // COLLECTION
            // ═══════════════════════════════════════════════════════════════════════

            Add("T1560", "Archive Collected Data", "Collection",
                "Archive collected data before exfiltration",
                "Monitor for compression utilities and archive creation", ThreatSeverity.Medium, WinLinMac);
            Add("T1560.001", "Archive via Utility", "Collection",
                "Use standard archiving tools like zip or rar",
                "Monitor for 7zip, WinRAR, and zip command execution", ThreatSeverity.Medium, WinLinMac);
            Add("T1123", "Audio Capture", "Collection",
                "Capture audio from microphone",
                "Monitor for microphone access", ThreatSeverity.High, WinLinMac);
            Add("T1119", "Automated Collection", "Collection",
                "Use automated scripts for data collection",
                "Monitor for scripted data collection", ThreatSeverity.Medium, WinLinMac);
            Add("T1115", "Clipboard Data", "Collection",
                "Capture clipboard data",
                "Monitor for clipboard access API calls", ThreatSeverity.Medium, WinLinMac);
            Add("T1530", "Data from Cloud Storage", "Collection",
                "Access data from cloud storage",
                "Monitor for cloud storage API access", ThreatSeverity.Medium, CloudOnly);
            Add("T1213", "Data from Information Repositories", "Collection",
                "Collect data from information repositories",
                "Monitor for SharePoint and wiki access", ThreatSeverity.Medium, AllPlat);
            Add("T1005", "Data from Local System", "Collection",
                "Collect data from local system",
                "Monitor for access to sensitive local files", ThreatSeverity.Medium, WinLinMac);
            Add("T1039", "Data from Network Shared Drive", "Collection",
                "Collect data from network shares",
                "Monitor for bulk network share access", ThreatSeverity.Medium, WinLinMac);
            Add("T1025", "Data from Removable Media", "Collection",
                "Collect data from removable media",
                "Monitor for removable media access", ThreatSeverity.Medium, WinLinMac);
            Add("T1074", "Data Staged", "Collection",
                "Stage collected data for exfiltration",
                "Monitor for data staging in temporary directories", ThreatSeverity.Medium, WinLinMac);
            Add("T1114", "Email Collection", "Collection",
                "Collect email data",
                "Monitor for email export and forwarding rules", ThreatSeverity.High, WinLinMac);
            // Filed under Collection while its parent T1056 is under Credential Access; grouping
            // follows each entry's own tactic string.
            Add("T1056.003", "Web Portal Capture", "Collection",
                "Capture credentials from web portals",
                "Monitor for portal credential interception", ThreatSeverity.High, AllPlat);
            Add("T1113", "Screen Capture", "Collection",
                "Capture screen contents",
                "Monitor for screenshot API calls", ThreatSeverity.Medium, WinLinMac);
            Add("T1125", "Video Capture", "Collection",
                "Capture video from webcam",
                "Monitor for camera device access", ThreatSeverity.High, WinLinMac);

            // ═══════════════════════════════════════════════════════════════════════
            // COMMAND AND CONTROL
            // ═══════════════════════════════════════════════════════════════════════

            Add("T1071", "Application Layer Protocol", "Command and Control",
                "Use application layer protocols for C2",
                "Monitor for unusual application protocol traffic", ThreatSeverity.High, WinLinMac);
            // "HTTP/HTTPS" yields "http" and "https" keys, and "C2" is too short to be indexed.
            Add("T1071.001", "Web Protocols", "Command and Control",
                "Use HTTP/HTTPS for C2",
                "Monitor for beaconing and unusual HTTP patterns", ThreatSeverity.High, WinLinMac);
            Add("T1071.002", "File Transfer Protocols", "Command and Control",
                "Use FTP for C2",
                "Monitor for unusual FTP traffic", ThreatSeverity.Medium, WinLinMac);
            Add("T1071.003", "Mail Protocols", "Command and Control",
                "Use email protocols for C2",
                "Monitor for unusual SMTP traffic", ThreatSeverity.Medium, WinLinMac);
            // Named "DNS", so any description with that substring gets 5 here. Its "high-entropy"
            // detection indexes "entropy", a key it shares with T1568.002 and T1027.002.
            Add("T1071.004", "DNS", "Command and Control",
                "Use DNS for C2 communication",
                "Monitor for DNS tunneling and high-entropy DNS queries", ThreatSeverity.High, WinLinMac);
            Add("T1132", "Data Encoding", "Command and Control",
                "Encode data for C2 communication",
                "Monitor for base64 and custom encoding in network traffic", ThreatSeverity.Medium, WinLinMac);
            Add("T1001", "Data Obfuscation", "Command and Control",
                "Obfuscate C2 communications",
                "Deep packet inspection for obfuscated traffic", ThreatSeverity.High, WinLinMac);
            Add("T1568", "Dynamic Resolution", "Command and Control",
                "Use dynamic DNS or domain generation",
                "Monitor for DGA domain lookups", ThreatSeverity.High, WinLinMac);
            Add("T1568.002", "Domain Generation Algorithms", "Command and Control",
                "Use DGA for C2 domains",
                "Monitor for high-entropy domain queries", ThreatSeverity.High, WinLinMac);
            Add("T1573", "Encrypted Channel", "Command and Control",
                "Encrypt C2 communications",
                "Monitor for custom encryption and unusual TLS certificates", ThreatSeverity.High, WinLinMac);
            Add("T1573.001", "Symmetric Cryptography", "Command and Control",
                "Use symmetric encryption for C2",
                "Detect symmetric key exchange in network traffic", ThreatSeverity.High, WinLinMac);
            Add("T1573.002", "Asymmetric Cryptography", "Command and Control",
                "Use asymmetric encryption for C2",
                "Monitor for unusual TLS certificates", ThreatSeverity.High, WinLinMac);
            Add("T1008", "Fallback Channels", "Command and Control",
                "Use fallback C2 channels if primary fails",
                "Monitor for multiple C2 channel attempts", ThreatSeverity.Medium, WinLinMac);
            Add("T1105", "Ingress Tool Transfer", "Command and Control",
                "Transfer tools from external to internal",
                "Monitor for certutil, bitsadmin, and curl downloads", ThreatSeverity.High, WinLinMac);
            Add("T1104", "Multi-Stage Channels", "Command and Control",
                "Use multi-stage C2 infrastructure",
                "Monitor for staged payload downloads", ThreatSeverity.High, WinLinMac);
            Add("T1095", "Non-Application Layer Protocol", "Command and Control",
                "Use non-standard protocols for C2",
                "Monitor for ICMP and raw socket C2 traffic", ThreatSeverity.High, WinLinMac);
            Add("T1571", "Non-Standard Port", "Command and Control",
                "Use non-standard ports for C2",
                "Monitor for well-known protocols on unusual ports", ThreatSeverity.Medium, WinLinMac);
            Add("T1572", "Protocol Tunneling", "Command and Control",
                "Tunnel C2 inside other protocols",
                "Monitor for protocol tunneling indicators", ThreatSeverity.High, WinLinMac);
            // A text such as "reverse proxy" gets the name bonus, but "proxies" does not, because
            // that spelling does not contain "proxy".
            Add("T1090", "Proxy", "Command and Control",
                "Use proxies for C2 communication",
                "Monitor for proxy usage and Tor traffic", ThreatSeverity.Medium, WinLinMac);
            Add("T1090.001", "Internal Proxy", "Command and Control",
                "Use internal systems as proxies",
                "Monitor for internal proxy behavior", ThreatSeverity.High, WinLinMac);
            Add("T1090.002", "External Proxy", "Command and Control",
                "Use external proxies",
                "Monitor for connections to known proxy services", ThreatSeverity.Medium, WinLinMac);
            Add("T1102", "Web Service", "Command and Control",
                "Use web services for C2",
                "Monitor for connections to cloud storage and paste sites", ThreatSeverity.Medium, WinLinMac);

            // ═══════════════════════════════════════════════════════════════════════
            // EXFILTRATION
            // ═══════════════════════════════════════════════════════════════════════

            Add("T1020", "Automated Exfiltration", "Exfiltration",
                "Automatically exfiltrate data",
                "Monitor for automated data upload activity", ThreatSeverity.High, WinLinMac);
            Add("T1030", "Data Transfer Size Limits", "Exfiltration",
                "Limit data transfer size to avoid detection",
                "Monitor for small repeated outbound transfers", ThreatSeverity.Medium, WinLinMac);
            Add("T1048", "Exfiltration Over Alternative Protocol", "Exfiltration",
                "Exfiltrate data over alternative protocols",
                "Monitor for data exfiltration over DNS, ICMP, etc.", ThreatSeverity.High, WinLinMac);
            Add("T1048.003", "Exfiltration Over Unencrypted Non-C2 Protocol", "Exfiltration",
                "Exfiltrate over unencrypted non-C2 protocol",
                "Monitor for unusual outbound FTP and HTTP transfers", ThreatSeverity.High, WinLinMac);
            Add("T1041", "Exfiltration Over C2 Channel", "Exfiltration",
                "Exfiltrate data over the C2 channel",
                "Monitor C2 channel for data exfiltration", ThreatSeverity.High, WinLinMac);
            Add("T1011", "Exfiltration Over Other Network Medium", "Exfiltration",
                "Exfiltrate via Bluetooth, WiFi, or cellular",
                "Monitor for alternative network interfaces", ThreatSeverity.Medium, WinLinMac);
            Add("T1052", "Exfiltration Over Physical Medium", "Exfiltration",
                "Exfiltrate data via physical media",
                "Monitor for large data transfers to removable media", ThreatSeverity.Medium, WinLinMac);
            Add("T1567", "Exfiltration Over Web Service", "Exfiltration",
                "Exfiltrate data to cloud storage",
                "Monitor uploads to cloud storage services", ThreatSeverity.High, WinLinMac);
            Add("T1029", "Scheduled Transfer", "Exfiltration",
                "Schedule data exfiltration at specific times",
                "Monitor for periodic outbound data transfers", ThreatSeverity.Medium, WinLinMac);
            // The last of ten Exfiltration entries, so GetTacticCounts reports 10 for that tactic.
            Add("T1537", "Transfer Data to Cloud Account", "Exfiltration",
                "Transfer data to adversary cloud account",
                "Monitor for cloud storage data transfers", ThreatSeverity.High, CloudOnly);

            // ═══════════════════════════════════════════════════════════════════════
            // IMPACT
            // ═══════════════════════════════════════════════════════════════════════

            Add("T1531", "Account Access Removal", "Impact",
                "Remove account access to deny availability",
                "Monitor for mass account lockouts and password changes", ThreatSeverity.High, WinLinMac);
            Add("T1485", "Data Destruction", "Impact",
                "Destroy data on systems",
                "Monitor for mass file deletion and disk wiping", ThreatSeverity.Critical, WinLinMac);
            // "ransomware" appears in no other entry, so that word alone scores 1 here.
            Add("T1486", "Data Encrypted for Impact", "Impact",
                "Encrypt data for ransomware",
                "Monitor for mass file encryption activity", ThreatSeverity.Critical, WinLinMac);
            Add("T1565", "Data Manipulation", "Impact",
                "Manipulate data to affect business processes",
                "Monitor for data integrity violations", ThreatSeverity.High, WinLinMac);
            Add("T1491", "Defacement", "Impact",
                "Deface systems or websites",
                "Monitor for web content modifications", ThreatSeverity.Medium, WinLinMac);
            // "Disk Wipe" is not a substring of its children's names, so "disk content wipe" in a
            // text boosts only T1561.001.
            Add("T1561", "Disk Wipe", "Impact",
                "Wipe disk data to destroy evidence",
                "Monitor for raw disk writes and MBR modifications", ThreatSeverity.Critical, WinLinMac);
            Add("T1561.001", "Disk Content Wipe", "Impact",
                "Wipe disk content",
                "Monitor for disk utility destruction commands", ThreatSeverity.Critical, WinLinMac);
            Add("T1561.002", "Disk Structure Wipe", "Impact",
                "Destroy disk structure like MBR",
                "Monitor for raw MBR and GPT writes", ThreatSeverity.Critical, WinLinMac);
            Add("T1499", "Endpoint Denial of Service", "Impact",
                "Cause denial of service on endpoints",
                "Monitor for resource exhaustion", ThreatSeverity.High, WinLinMac);
            Add("T1498", "Network Denial of Service", "Impact",
                "Cause network-level denial of service",
                "Monitor for DoS traffic patterns", ThreatSeverity.High, AllPlat);
            Add("T1496", "Resource Hijacking", "Impact",
                "Hijack resources for cryptomining",
                "Monitor for high CPU usage and mining pool connections", ThreatSeverity.Medium, WinLinMac);
            Add("T1489", "Service Stop", "Impact",
                "Stop critical services",
                "Monitor for service stop commands and events", ThreatSeverity.High, WinLinMac);
            // As the final Add call, this entry is last in _techniques and in GetAllTechniques. It
            // is the thirteenth Impact entry, and Impact's rank of 13 puts it last among known
            // tactics.
            Add("T1529", "System Shutdown/Reboot", "Impact",
                "Force system shutdown or reboot",
                "Monitor for unexpected shutdown commands", ThreatSeverity.Medium, WinLinMac);
        }
    }
}
