/*
 * Holds a fixed, in-memory catalog of threat actor profiles and answers name lookups, filtered
 * searches and a scored attribution over it. The constructor fills the ordered actor list from
 * hard-coded entries built by Create, then derives case-insensitive name and alias dictionaries
 * from that list, so the list must be filled first. GetActor consults names before aliases. The
 * search methods scan the list with case-insensitive substring matches. AttributeAttack scores
 * every actor against observed technique IDs and tool names and returns up to ten of the best. No
 * public member changes the list or the dictionaries after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quarivio.Core.ThreatIntel
{
    /// <summary>
    /// Each instance builds its own list and dictionaries and stamps its own LastSeen values, so
    /// two instances share no state.
    /// </summary>
    public class ThreatActorProfiles
    {
        /// <summary>
        /// Master list in the order InitializeActors adds entries. ActorCount, GetAllActors, the
        /// searches and AttributeAttack all read it, and that order is the order in which search
        /// results come back.
        /// </summary>
        private readonly List<ThreatActorProfile> _actors;
        /// <summary>
        /// Maps each actor's Name to its profile, ignoring case. If two entries shared a name, the
        /// later one would replace the earlier, because BuildIndices assigns through the indexer.
        /// AttributeAttack relies on this map holding every name it scores.
        /// </summary>
        private readonly Dictionary<string, ThreatActorProfile> _nameIndex;
        /// <summary>
        /// Maps each alias to the first actor, in list order, that declares it; later actors
        /// repeating the same alias (ignoring case) are not recorded. Aliases are kept apart from
        /// names so GetActor can give names priority.
        /// </summary>
        private readonly Dictionary<string, ThreatActorProfile> _aliasIndex;

        /// <summary>
        /// Counts list entries, which equals the number of Create calls in InitializeActors; a
        /// repeated name would still count twice here even though the name dictionary would hold it
        /// once.
        /// </summary>
        public int ActorCount => _actors.Count;

        /// <summary>
        /// Builds the whole catalog eagerly, so the cost of creating every profile and the LastSeen
        /// timestamps are fixed at this point.
        /// </summary>
        public ThreatActorProfiles()
        {
            _actors = new List<ThreatActorProfile>();
            _nameIndex = new Dictionary<string, ThreatActorProfile>(StringComparer.OrdinalIgnoreCase);
            _aliasIndex = new Dictionary<string, ThreatActorProfile>(StringComparer.OrdinalIgnoreCase);

            // InitializeActors must run before BuildIndices, because the dictionaries are built by
            // walking _actors. In the reverse order both would stay empty and GetActor would
            // return null for every query.
            InitializeActors();
            BuildIndices();
        }

        /// <summary>
        /// Resolves a name or alias by exact, case-insensitive match; unlike the search methods,
        /// there is no substring matching here. A null argument makes the dictionary throw
        /// ArgumentNullException rather than return null.
        /// </summary>
        public ThreatActorProfile GetActor(string name)
        {
            // Names are checked first, so a string that is one actor's name and another actor's
            // alias returns the named actor. For example, "APT35" is a name and also an alias of
            // the Charming Kitten entry, and it resolves to the APT35 entry.
            if (_nameIndex.TryGetValue(name, out var actor))
                return actor;
            if (_aliasIndex.TryGetValue(name, out actor))
                return actor;
            // Strings that are neither a full name nor a full alias, such as a prefix of a real
            // name, give null.
            return null;
        }

        public List<ThreatActorProfile> GetAllActors()
        {
            // Returns a new list, so callers can add, remove or reorder without touching the
            // catalog. The profile objects in it are the same instances the catalog holds.
            return new List<ThreatActorProfile>(_actors);
        }

        /// <summary>
        /// Matches when the query is a case-insensitive substring of any entry in an actor's
        /// TargetSectors; TargetCountries is not searched. Results keep catalog order. "tech"
        /// matches "Technology". A null query throws from IndexOf. An empty query matches every
        /// actor with at least one sector, since IndexOf of an empty string returns 0.
        /// </summary>
        public List<ThreatActorProfile> SearchByTarget(string sector)
        {
            return _actors.Where(a =>
                a.TargetSectors.Any(s => s.IndexOf(sector, StringComparison.OrdinalIgnoreCase) >= 0)
            ).ToList();
        }

        /// <summary>
        /// Substring match against the single Origin string. "Korea" returns the North Korean
        /// entries, and "USA" and "UK" both match the entry whose origin is "USA/UK". Searching
        /// "Unknown" returns the entries recorded without an attributed origin.
        /// </summary>
        public List<ThreatActorProfile> SearchByOrigin(string country)
        {
            return _actors.Where(a =>
                a.Origin.IndexOf(country, StringComparison.OrdinalIgnoreCase) >= 0
            ).ToList();
        }

        /// <summary>
        /// Searches only the Tools list, not AssociatedMalware. A name that appears only among an
        /// actor's malware is therefore not found here, even though AttributeAttack scores it.
        /// Because matching is by substring, a short query can hit several longer tool names.
        /// </summary>
        public List<ThreatActorProfile> SearchByTool(string tool)
        {
            return _actors.Where(a =>
                a.Tools.Any(t => t.IndexOf(tool, StringComparison.OrdinalIgnoreCase) >= 0)
            ).ToList();
        }

        /// <summary>
        /// Motivation values join labels with slashes. Substring matching lets "Financial" match
        /// "Financial", "Espionage/Financial" and "Financial/Ransomware", while "Ransomware"
        /// matches only the combined ransomware labels.
        /// </summary>
        public List<ThreatActorProfile> SearchByMotivation(string motivation)
        {
            return _actors.Where(a =>
                a.Motivation.IndexOf(motivation, StringComparison.OrdinalIgnoreCase) >= 0
            ).ToList();
        }

        /// <summary>
        /// Filters on the IsActive flag passed as Create's last argument, leaving out the entries
        /// created with false.
        /// </summary>
        public List<ThreatActorProfile> GetActiveActors()
        {
            return _actors.Where(a => a.IsActive).ToList();
        }

        /// <summary>
        /// Ranks actors by overlap with observed techniques and tools and returns at most ten
        /// profiles, highest score first. Either argument may be null, which skips that part of
        /// scoring. A null element in ttps throws from IndexOf once compared, while a null element
        /// in tools simply matches nothing. Actors scoring zero are dropped, so empty or unmatched
        /// inputs return an empty list.
        /// </summary>
        public List<ThreatActorProfile> AttributeAttack(List<string> ttps, List<string> tools)
        {
            // Keyed by actor name rather than by profile, so the last step maps back through
            // _nameIndex. Only actors scoring above zero get an entry.
            var scores = new Dictionary<string, double>();

            foreach (var actor in _actors)
            {
                // Worked example: ttps {"T1486", "T1059"} plus one tool name that an actor lists
                // in both Tools and AssociatedMalware gives 2 + 2 + 3 + 3 = 10 for that actor.
                // "T1059" scores because it is a substring of the actor's "T1059.001".
                double score = 0;
                if (ttps != null)
                {
                    foreach (var ttp in ttps)
                    {
                        // Each input technique adds 2 at most once per actor, however many of the
                        // actor's techniques contain it. Matching runs in one direction: input
                        // "T1566" matches an actor's "T1566.001", but input "T1566.001" does not
                        // match an actor that lists plain "T1566". Repeated entries in ttps are
                        // scored again each time.
                        if (actor.TTPs.Any(t => t.IndexOf(ttp, StringComparison.OrdinalIgnoreCase) >= 0))
                            score += 2;
                    }
                }
                if (tools != null)
                {
                    foreach (var tool in tools)
                    {
                        // Tools are compared by whole-string, case-insensitive equality, stricter
                        // than the technique check, so a partial tool name scores nothing.
                        if (actor.Tools.Any(t => t.Equals(tool, StringComparison.OrdinalIgnoreCase)))
                            score += 3;
                        // Checked independently of the Tools test above, so a name present in both
                        // the actor's Tools and AssociatedMalware adds 6 in total; several entries
                        // list the same name in both.
                        if (actor.AssociatedMalware.Any(m => m.Equals(tool, StringComparison.OrdinalIgnoreCase)))
                            score += 3;
                    }
                }
                // Zero scores are excluded, which is why the result can hold fewer than ten
                // actors.
                if (score > 0)
                    scores[actor.Name] = score;
            }

            // OrderByDescending is a stable sort, so actors with equal scores keep the order in
            // which the scores dictionary enumerates them. Take(10) then cuts the list, which can
            // drop some of a group of tied actors at the boundary.
            return scores.OrderByDescending(s => s.Value)
                         .Take(10)
                         .Select(s => _nameIndex[s.Key])
                         .ToList();
        }

        /// <summary>
        /// Runs once from the constructor after InitializeActors. It does not clear the
        /// dictionaries, so calling it again would only reassign the same entries.
        /// </summary>
        private void BuildIndices()
        {
            foreach (var actor in _actors)
            {
                // Indexer assignment rather than Add, so a repeated name would overwrite the
                // earlier entry instead of throwing.
                _nameIndex[actor.Name] = actor;
                foreach (var alias in actor.Aliases)
                {
                    // First declaration wins. The alias "TA505" is listed by both the FIN11 and
                    // Cl0p entries, and because FIN11 is added first, GetActor("TA505") returns
                    // FIN11. Without this check a later actor would silently take over the alias,
                    // and Add would throw on the duplicate.
                    if (!_aliasIndex.ContainsKey(alias))
                        _aliasIndex[alias] = actor;
                }
            }
        }

        /// <summary>
        /// Builds one profile from positional arrays, copying each array into its own List so the
        /// profile does not share storage with the array literal. A null array makes the List
        /// constructor throw ArgumentNullException.
        /// </summary>
        private ThreatActorProfile Create(string name, string origin, string motivation, string description,
            string[] aliases, string[] sectors, string[] countries, string[] ttps, string[] tools,
            string[] malware, ThreatSeverity severity, bool active)
        {
            // FirstSeen is the same fixed value for every profile. LastSeen is the UTC time at
            // which Create runs during construction, so it differs between catalog instances
            // rather than per actor.
            return new ThreatActorProfile
            {
                Name = name,
                Origin = origin,
                Motivation = motivation,
                Description = description,
                Aliases = new List<string>(aliases),
                TargetSectors = new List<string>(sectors),
                TargetCountries = new List<string>(countries),
                TTPs = new List<string>(ttps),
                Tools = new List<string>(tools),
                AssociatedMalware = new List<string>(malware),
                Severity = severity,
                IsActive = active,
                FirstSeen = new DateTime(2010, 1, 1),
                LastSeen = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Adds the hard-coded profiles in a fixed order. That order sets the result order of
        /// searches and GetAllActors and the tie order in AttributeAttack, and it decides which
        /// actor keeps a shared alias in BuildIndices. Moving an entry can therefore change what
        /// GetActor returns for shared aliases.
        /// </summary>
        private void InitializeActors()
        {
            // Each call passes name, origin, motivation, description, aliases, target sectors,
            // target countries, techniques, tools, malware, severity and active flag, in that
            // order. The arrays are positional, so swapping two would file tools as malware or
            // sectors as countries without any error.
            _actors.Add(Create("APT28", "Russia", "Espionage",
                "Russian military intelligence (GRU Unit 26165) cyber espionage group",
                new[] { "Fancy Bear", "Sofacy", "Pawn Storm", "Sednit", "STRONTIUM", "Forest Blizzard" },
                new[] { "Government", "Military", "Defense", "Media", "Energy" },
                new[] { "USA", "Europe", "Ukraine", "NATO" },
                new[] { "T1566.001", "T1059.001", "T1003", "T1071.001", "T1078", "T1547.001" },
                new[] { "Mimikatz", "X-Agent", "Responder", "Koadic", "Certutil" },
                new[] { "X-Agent", "Sofacy", "Zebrocy", "Seduploader", "Chopstick" },
                ThreatSeverity.Critical, true));

            _actors.Add(Create("APT29", "Russia", "Espionage",
                "Russian intelligence (SVR) cyber espionage group known for stealth",
                new[] { "Cozy Bear", "The Dukes", "NOBELIUM", "Midnight Blizzard", "CozyDuke" },
                new[] { "Government", "Think Tanks", "Healthcare", "Technology", "Energy" },
                new[] { "USA", "Europe", "NATO" },
                new[] { "T1195.002", "T1078", "T1071.001", "T1059.001", "T1550.002", "T1027" },
                new[] { "Cobalt Strike", "Mimikatz", "AdFind", "Sliver" },
                new[] { "SUNBURST", "TEARDROP", "WellMess", "WellMail", "EnvyScout", "MagicWeb" },
                ThreatSeverity.Critical, true));

            // Created with active set to false, so GetActiveActors omits it, while every search
            // and AttributeAttack still include it.
            _actors.Add(Create("APT1", "China", "Espionage",
                "PLA Unit 61398 cyber espionage group targeting Western infrastructure",
                new[] { "Comment Crew", "Comment Panda", "Shanghai Group" },
                new[] { "Technology", "Aerospace", "Defense", "Energy", "Manufacturing" },
                new[] { "USA", "Europe", "Japan" },
                new[] { "T1566.001", "T1059.003", "T1005", "T1071.001", "T1053.005" },
                new[] { "WEBC2", "BISCUIT", "CALENDAR" },
                new[] { "Poison Ivy", "WEBC2-TABLE", "WEBC2-DIV", "AURIGA" },
                ThreatSeverity.High, false));

            _actors.Add(Create("APT38", "North Korea", "Financial",
                "North Korean state-sponsored group focused on financial theft",
                new[] { "Lazarus Group", "HIDDEN COBRA", "Zinc", "Diamond Sleet", "BlueNoroff" },
                new[] { "Financial", "Banking", "Cryptocurrency", "Government" },
                new[] { "Global", "South Korea", "USA", "Bangladesh", "SWIFT" },
                new[] { "T1190", "T1566.001", "T1059.001", "T1486", "T1070.001", "T1055" },
                new[] { "Mimikatz", "Responder", "PowerSploit" },
                new[] { "WannaCry", "DRATzarus", "ELECTRICFISH", "HOPLIGHT", "ThreatNeedle", "AppleJeus" },
                ThreatSeverity.Critical, true));

            _actors.Add(Create("APT41", "China", "Espionage/Financial",
                "Chinese state-sponsored group conducting both espionage and financial crimes",
                new[] { "Winnti", "Double Dragon", "Wicked Panda", "BARIUM", "Brass Typhoon" },
                new[] { "Gaming", "Healthcare", "Technology", "Telecom", "Education", "Government" },
                new[] { "Global", "USA", "Europe", "Asia" },
                new[] { "T1190", "T1195.002", "T1059.001", "T1055", "T1071.001", "T1574.002" },
                new[] { "Cobalt Strike", "Mimikatz", "ShadowPad", "PlugX" },
                new[] { "ShadowPad", "Winnti", "POISONPLUG", "Crosswalk", "SkipRope" },
                ThreatSeverity.Critical, true));

            // TargetCountries is stored but no method in this class searches it, so these values
            // are reachable only through the returned profiles.
            _actors.Add(Create("Equation Group", "USA", "Espionage",
                "Highly sophisticated group linked to NSA TAO operations",
                new[] { "EQGRP", "Tilded Platform" },
                new[] { "Government", "Military", "Telecom", "Energy", "Aerospace" },
                new[] { "Iran", "Russia", "Pakistan", "Afghanistan", "India", "China" },
                new[] { "T1195", "T1091", "T1203", "T1055", "T1027", "T1564" },
                new[] { "DOUBLEPULSAR", "ETERNALBLUE", "ETERNALROMANCE" },
                new[] { "EquationDrug", "GrayFish", "Fanny", "TripleFantasy", "GROK" },
                ThreatSeverity.Critical, true));

            _actors.Add(Create("Turla", "Russia", "Espionage",
                "Russian FSB-linked APT group known for stealthy satellite-based C2",
                new[] { "Snake", "Venomous Bear", "Waterbug", "KRYPTON", "Secret Blizzard" },
                new[] { "Government", "Military", "Diplomatic", "Research", "Aerospace" },
                new[] { "Europe", "Central Asia", "Middle East", "USA" },
                new[] { "T1071.004", "T1090", "T1059.001", "T1027", "T1055", "T1564" },
                new[] { "Mimikatz", "PsExec", "Cobalt Strike" },
                new[] { "Snake", "Carbon", "Kazuar", "ComRAT", "Crutch", "TinyTurla" },
                ThreatSeverity.Critical, true));

            _actors.Add(Create("Sandworm", "Russia", "Sabotage",
                "Russian GRU Unit 74455 focused on destructive attacks and sabotage",
                new[] { "Voodoo Bear", "IRIDIUM", "Seashell Blizzard", "Telebots", "BlackEnergy Group" },
                new[] { "Energy", "Government", "Media", "Transportation", "Financial" },
                new[] { "Ukraine", "Europe", "USA", "South Korea" },
                new[] { "T1190", "T1059.001", "T1486", "T1561", "T1485", "T1070.001" },
                new[] { "Mimikatz", "PsExec", "Cobalt Strike", "Impacket" },
                new[] { "NotPetya", "BlackEnergy", "Industroyer", "Olympic Destroyer", "CaddyWiper", "SwiftSlicer" },
                ThreatSeverity.Critical, true));

            _actors.Add(Create("MuddyWater", "Iran", "Espionage",
                "Iranian state-sponsored group targeting Middle Eastern and Western organizations",
                new[] { "MERCURY", "Mango Sandstorm", "Static Kitten", "Seedworm", "TEMP.Zagros" },
                new[] { "Government", "Telecom", "Energy", "Defense" },
                new[] { "Middle East", "Turkey", "Pakistan", "Europe", "USA" },
                new[] { "T1566.001", "T1059.001", "T1059.005", "T1047", "T1071.001", "T1053.005" },
                new[] { "PowGoop", "Mori", "LaZagne" },
                new[] { "PowGoop", "POWERSTATS", "MuddyC2Go", "PhonyC2", "BugSleep" },
                ThreatSeverity.High, true));

            _actors.Add(Create("OceanLotus", "Vietnam", "Espionage",
                "Vietnamese state-sponsored group targeting regional neighbors and dissidents",
                new[] { "APT32", "Canvas Cyclone", "SeaLotus", "CobaltKitty" },
                new[] { "Government", "Media", "Manufacturing", "Dissidents", "Technology" },
                new[] { "Southeast Asia", "China", "Philippines", "Germany", "USA" },
                new[] { "T1566.001", "T1059.001", "T1059.005", "T1055", "T1071.001", "T1036" },
                new[] { "Cobalt Strike", "Mimikatz" },
                new[] { "METALJACK", "Ratsnif", "KOMPROGO", "WINDSHIELD", "SOUNDBITE" },
                ThreatSeverity.High, true));

            _actors.Add(Create("Kimsuky", "North Korea", "Espionage",
                "North Korean espionage group targeting think tanks and government entities",
                new[] { "Velvet Chollima", "Thallium", "Emerald Sleet", "Black Banshee", "APT43" },
                new[] { "Government", "Think Tanks", "Nuclear", "Defense", "Academia" },
                new[] { "South Korea", "USA", "Japan", "Europe" },
                new[] { "T1566.001", "T1566.002", "T1059.005", "T1071.001", "T1003", "T1555.003" },
                new[] { "BabyShark", "ReconShark" },
                new[] { "BabyShark", "AppleSeed", "FlowerPower", "GoldDragon", "ReconShark" },
                ThreatSeverity.High, true));

            // Its alias "Carbon Spider" is also listed by the DarkSide entry further down; because
            // this entry comes first, that alias resolves here.
            _actors.Add(Create("FIN7", "Russia", "Financial",
                "Financially motivated threat group targeting retail and hospitality",
                new[] { "Carbanak", "Carbon Spider", "Sangria Tempest", "ELBRUS" },
                new[] { "Retail", "Hospitality", "Financial", "Restaurant" },
                new[] { "USA", "Europe", "Australia" },
                new[] { "T1566.001", "T1059.001", "T1059.005", "T1059.007", "T1055", "T1071.001" },
                new[] { "Cobalt Strike", "Metasploit", "PowerSploit", "Carbanak" },
                new[] { "Carbanak", "GRIFFON", "BIRDDOG", "BOOSTWRITE", "JSSLoader" },
                ThreatSeverity.High, true));

            // Comes before the Cl0p entry, so it keeps the aliases the two share. Its name is also
            // an alias of Cl0p, and GetActor("FIN11") returns this entry through the name
            // dictionary.
            _actors.Add(Create("FIN11", "Russia", "Financial",
                "Financially motivated group known for widespread phishing and Cl0p ransomware",
                new[] { "TA505", "Lace Tempest", "DEV-0950" },
                new[] { "Financial", "Healthcare", "Retail", "Technology" },
                new[] { "Global", "USA", "Europe" },
                new[] { "T1566.001", "T1059.001", "T1190", "T1486", "T1567" },
                new[] { "Cobalt Strike", "FlawedGrace", "FlawedAmmyy" },
                new[] { "Cl0p", "TinyMet", "FlawedGrace", "DEWMODE", "ServHelper" },
                ThreatSeverity.High, true));

            // Claims the aliases it shares with the Ryuk entry, which is added later, so GetActor
            // on either shared alias returns this entry.
            _actors.Add(Create("Conti", "Russia", "Financial/Ransomware",
                "Prolific ransomware-as-a-service operation that fragmented in 2022",
                new[] { "Wizard Spider", "Gold Ulrick", "DEV-0193" },
                new[] { "Healthcare", "Government", "Manufacturing", "Technology", "Education" },
                new[] { "Global", "USA", "Europe" },
                new[] { "T1566.001", "T1059.001", "T1486", "T1078", "T1021.002", "T1055" },
                new[] { "Cobalt Strike", "Mimikatz", "PsExec", "Rclone", "AnyDesk" },
                new[] { "Conti", "Ryuk", "TrickBot", "BazarLoader", "Anchor" },
                ThreatSeverity.Critical, false));

            _actors.Add(Create("REvil", "Russia", "Financial/Ransomware",
                "Ransomware-as-a-service group behind major supply chain attacks",
                new[] { "Sodinokibi", "Gold Southfield", "Pinchy Spider" },
                new[] { "Technology", "Manufacturing", "Legal", "Insurance", "Government" },
                new[] { "Global", "USA", "Europe" },
                new[] { "T1190", "T1566.001", "T1486", "T1078", "T1567", "T1059.001" },
                new[] { "Cobalt Strike", "Mimikatz", "PsExec", "MegaSync" },
                new[] { "REvil", "Sodinokibi", "GandCrab" },
                ThreatSeverity.Critical, false));

            _actors.Add(Create("LockBit", "Russia", "Financial/Ransomware",
                "Most active ransomware-as-a-service group with LockBit 3.0",
                new[] { "Gold Mystic", "LockBit Gang" },
                new[] { "Manufacturing", "Professional Services", "Technology", "Healthcare", "Government" },
                new[] { "Global", "USA", "Europe", "Asia" },
                new[] { "T1190", "T1078", "T1486", "T1059.001", "T1021.002", "T1562.001" },
                new[] { "Cobalt Strike", "Mimikatz", "PsExec", "StealBit", "Rclone" },
                new[] { "LockBit", "LockBit 2.0", "LockBit 3.0", "StealBit" },
                ThreatSeverity.Critical, true));

            // Owns the alias "ALPHV", which Scattered Spider also lists. Both entries also list
            // "ALPHV" as malware, so a tool "ALPHV" in AttributeAttack adds 3 here and 3 to
            // Scattered Spider.
            _actors.Add(Create("BlackCat", "Russia", "Financial/Ransomware",
                "Ransomware group using Rust-based ransomware for cross-platform attacks",
                new[] { "ALPHV", "Noberus", "Gold Blazer" },
                new[] { "Financial", "Legal", "Technology", "Manufacturing", "Energy" },
                new[] { "Global", "USA", "Europe" },
                new[] { "T1190", "T1078", "T1486", "T1059.001", "T1562.001", "T1048" },
                new[] { "Cobalt Strike", "Mimikatz", "Rclone", "ExMatter" },
                new[] { "BlackCat", "ALPHV", "Sphynx", "ExMatter" },
                ThreatSeverity.Critical, true));

            // Its "Carbon Spider" alias is already held by FIN7, so that lookup never reaches this
            // entry; only the name and its other alias do.
            _actors.Add(Create("DarkSide", "Russia", "Financial/Ransomware",
                "Ransomware group behind Colonial Pipeline attack",
                new[] { "Carbon Spider", "UNC2465" },
                new[] { "Energy", "Financial", "Manufacturing", "Technology" },
                new[] { "USA", "Europe" },
                new[] { "T1190", "T1078", "T1486", "T1059.001", "T1021.001", "T1567" },
                new[] { "Cobalt Strike", "Mimikatz", "PsExec", "Rclone" },
                new[] { "DarkSide", "BlackMatter" },
                ThreatSeverity.Critical, false));

            // "Wizard Spider" and "Gold Ulrick" are already held by Conti, leaving "UNC1878" and
            // the name as the lookups that reach this entry.
            _actors.Add(Create("Ryuk", "Russia", "Financial/Ransomware",
                "Ransomware operation known for targeting large enterprises and hospitals",
                new[] { "Wizard Spider", "Gold Ulrick", "UNC1878" },
                new[] { "Healthcare", "Government", "Manufacturing", "Education" },
                new[] { "USA", "Europe" },
                new[] { "T1566.001", "T1059.001", "T1486", "T1021.002", "T1055", "T1070" },
                new[] { "Cobalt Strike", "Mimikatz", "PsExec", "AdFind", "BazarLoader" },
                new[] { "Ryuk", "TrickBot", "BazarLoader", "Emotet" },
                ThreatSeverity.Critical, false));

            // None of its three aliases reach this entry. Two are held by the earlier FIN11 entry,
            // and "FIN11" is that entry's name, which GetActor checks first.
            _actors.Add(Create("Cl0p", "Russia", "Financial/Ransomware",
                "Ransomware group known for MOVEit and GoAnywhere exploitation",
                new[] { "TA505", "Lace Tempest", "FIN11" },
                new[] { "Financial", "Healthcare", "Technology", "Government", "Education" },
                new[] { "Global", "USA", "Europe" },
                new[] { "T1190", "T1059.001", "T1486", "T1567", "T1048" },
                new[] { "Cobalt Strike", "TrueBot", "FlawedGrace" },
                new[] { "Cl0p", "DEWMODE", "LEMURLOOT", "TrueBot", "Silence" },
                ThreatSeverity.Critical, true));

            _actors.Add(Create("APT33", "Iran", "Espionage/Sabotage",
                "Iranian state-sponsored group targeting aviation and energy sectors",
                new[] { "Elfin", "Holmium", "Peach Sandstorm", "Refined Kitten", "Magnallium" },
                new[] { "Aviation", "Energy", "Government", "Petrochemical", "Defense" },
                new[] { "Saudi Arabia", "USA", "South Korea", "Europe" },
                new[] { "T1566.001", "T1059.001", "T1110.003", "T1078", "T1071.001" },
                new[] { "Mimikatz", "Ruler", "PoshC2" },
                new[] { "Shamoon", "StoneDrill", "TURNEDUP", "Elfin" },
                ThreatSeverity.High, true));

            _actors.Add(Create("APT34", "Iran", "Espionage",
                "Iranian state-sponsored group conducting espionage across Middle East",
                new[] { "OilRig", "Hazel Sandstorm", "HELIX KITTEN", "Crambus" },
                new[] { "Government", "Financial", "Energy", "Telecom", "Chemical" },
                new[] { "Middle East", "USA", "Europe" },
                new[] { "T1566.001", "T1059.001", "T1003", "T1071.001", "T1053.005", "T1105" },
                new[] { "Mimikatz", "LaZagne", "SoftPerfect Network Scanner" },
                new[] { "RDAT", "BONDUPDATER", "POWRUNER", "ALMA Communicator", "Karkoff" },
                ThreatSeverity.High, true));

            // Added before the Charming Kitten entry, so it keeps the aliases the two share; each
            // entry's name is also listed as an alias of the other.
            _actors.Add(Create("APT35", "Iran", "Espionage",
                "Iranian group targeting government and defense worldwide with social engineering",
                new[] { "Charming Kitten", "Mint Sandstorm", "Phosphorus", "NewsBeef", "TA453" },
                new[] { "Government", "Defense", "Academia", "Media", "Dissidents" },
                new[] { "USA", "Europe", "Israel", "Middle East" },
                new[] { "T1566.001", "T1566.002", "T1078", "T1059.001", "T1555.003" },
                new[] { "Mimikatz", "HYPERSCRAPE" },
                new[] { "POWERSTAR", "HYPERSCRAPE", "CharmPower", "BellaCiao" },
                ThreatSeverity.High, true));

            _actors.Add(Create("APT10", "China", "Espionage",
                "Chinese MSS-linked group targeting managed service providers globally",
                new[] { "Stone Panda", "MenuPass", "Red Apollo", "Potassium", "CVNX" },
                new[] { "Technology", "MSP", "Aerospace", "Government", "Healthcare" },
                new[] { "Global", "USA", "Japan", "Europe" },
                new[] { "T1199", "T1078", "T1059.001", "T1003", "T1071.001", "T1560" },
                new[] { "PlugX", "Mimikatz", "PsExec", "Certutil" },
                new[] { "PlugX", "Quasar RAT", "RedLeaves", "ANEL", "ChChes" },
                ThreatSeverity.High, true));

            _actors.Add(Create("APT3", "China", "Espionage",
                "Chinese MSS-affiliated group conducting cyber espionage operations",
                new[] { "Gothic Panda", "Buckeye", "UPS Team", "Pirpi" },
                new[] { "Aerospace", "Defense", "Technology", "Telecom" },
                new[] { "USA", "UK", "Hong Kong" },
                new[] { "T1189", "T1203", "T1059.001", "T1003", "T1071.001" },
                new[] { "Mimikatz", "PwDump" },
                new[] { "Pirpi", "DoublePulsar", "Bemstour" },
                ThreatSeverity.High, false));

            _actors.Add(Create("APT40", "China", "Espionage",
                "Chinese MSS group targeting maritime and defense sectors",
                new[] { "Leviathan", "TEMP.Periscope", "Gingham Typhoon", "GADOLINIUM" },
                new[] { "Defense", "Maritime", "Government", "Technology", "Aviation" },
                new[] { "USA", "Europe", "Southeast Asia", "Australia" },
                new[] { "T1190", "T1566.001", "T1059.001", "T1505.003", "T1071.001" },
                new[] { "Cobalt Strike", "Mimikatz", "China Chopper" },
                new[] { "AIRBREAK", "PHOTO", "BADFLICK", "ScanBox", "Derusbi" },
                ThreatSeverity.High, true));

            // Several tool names here are lowercase command names. Every comparison in this class
            // ignores case, so their casing does not affect results.
            _actors.Add(Create("Volt Typhoon", "China", "Pre-positioning",
                "Chinese state group pre-positioning in US critical infrastructure using LOTL",
                new[] { "VANGUARD PANDA", "DEV-0391", "Bronze Silhouette", "Insidious Taurus" },
                new[] { "Critical Infrastructure", "Telecom", "Energy", "Water", "Transportation" },
                new[] { "USA", "Guam", "Pacific" },
                new[] { "T1190", "T1078", "T1059.003", "T1021.001", "T1036", "T1105" },
                new[] { "netsh", "ntdsutil", "PowerShell", "cmd.exe", "certutil" },
                new[] { "Living off the Land" },
                ThreatSeverity.Critical, true));

            _actors.Add(Create("Hafnium", "China", "Espionage",
                "Chinese state group known for exploiting Exchange Server vulnerabilities",
                new[] { "Silk Typhoon", "HAFNIUM" },
                new[] { "Government", "Legal", "Healthcare", "Defense", "Think Tanks" },
                new[] { "USA", "Europe" },
                new[] { "T1190", "T1505.003", "T1003", "T1071.001", "T1560" },
                new[] { "Procdump", "Nishang", "7-Zip", "WinRar", "China Chopper" },
                new[] { "China Chopper", "ASPXSpy", "SIMPLESEESHARP" },
                ThreatSeverity.Critical, true));

            _actors.Add(Create("FIN8", "Unknown", "Financial",
                "Financially motivated group targeting retail and hospitality POS systems",
                new[] { "Syssphinx" },
                new[] { "Retail", "Hospitality", "Financial", "Insurance" },
                new[] { "USA", "Canada", "Europe" },
                new[] { "T1566.001", "T1059.001", "T1059.003", "T1003", "T1055" },
                new[] { "Cobalt Strike", "Mimikatz", "Impacket" },
                new[] { "BADHATCH", "PUNCHTRACK", "POWERTRICK", "White Rabbit", "Sardonic" },
                ThreatSeverity.High, true));

            // Its malware list includes several strings that are also actor names in this catalog.
            // Passing one of them as a tool to AttributeAttack adds 3 here as well as to any other
            // entry that lists the same string.
            _actors.Add(Create("FIN12", "Russia", "Financial/Ransomware",
                "Ransomware group known for healthcare targeting and speed of attacks",
                new[] { "Pistachio Tempest", "DEV-0237" },
                new[] { "Healthcare", "Government", "Manufacturing", "Financial" },
                new[] { "USA", "Europe", "Australia" },
                new[] { "T1566.001", "T1078", "T1059.001", "T1486", "T1021.002" },
                new[] { "Cobalt Strike", "Mimikatz", "PsExec", "SystemBC" },
                new[] { "Ryuk", "Conti", "Hive", "BlackCat", "Play" },
                ThreatSeverity.Critical, true));

            _actors.Add(Create("Scattered Spider", "USA/UK", "Financial",
                "Threat group specializing in social engineering, SIM swapping, and identity attacks",
                new[] { "Octo Tempest", "0ktapus", "UNC3944", "Muddled Libra", "Star Fraud" },
                new[] { "Technology", "Telecom", "Financial", "Gaming", "Hospitality" },
                new[] { "USA", "Global" },
                new[] { "T1078", "T1566", "T1059.001", "T1486", "T1021.001", "T1562.001" },
                new[] { "Cobalt Strike", "Mimikatz", "AnyDesk", "Splashtop", "FleetDeck" },
                new[] { "BlackCat", "ALPHV" },
                ThreatSeverity.Critical, true));

            _actors.Add(Create("Gamaredon", "Russia", "Espionage",
                "Russian FSB-linked group persistently targeting Ukraine since 2013",
                new[] { "Primitive Bear", "Actinium", "Aqua Blizzard", "Shuckworm", "Armageddon" },
                new[] { "Government", "Military", "Law Enforcement", "NGO" },
                new[] { "Ukraine" },
                new[] { "T1566.001", "T1059.005", "T1091", "T1071.001", "T1547.001" },
                new[] { "UltraVNC", "Process Hacker" },
                new[] { "Pterodo", "QuietSieve", "GammaSteel", "DinoTrain", "LitterDrifter" },
                ThreatSeverity.High, true));

            // Apart from "ITG18", its aliases are already held by APT35, so GetActor reaches this
            // entry only through its name or "ITG18". Names are looked up first, so "Charming
            // Kitten" finds this entry even though APT35 lists it as an alias.
            _actors.Add(Create("Charming Kitten", "Iran", "Espionage",
                "Iranian group performing long-term social engineering campaigns",
                new[] { "APT35", "Phosphorus", "Mint Sandstorm", "TA453", "ITG18" },
                new[] { "Government", "Academia", "Media", "Dissidents", "Nuclear" },
                new[] { "USA", "Israel", "Europe", "Middle East" },
                new[] { "T1566.001", "T1566.002", "T1078", "T1555.003", "T1059.001" },
                new[] { "Mimikatz", "HYPERSCRAPE" },
                new[] { "POWERSTAR", "CharmPower", "HYPERSCRAPE", "BellaCiao", "MediaPl" },
                ThreatSeverity.High, true));

            _actors.Add(Create("Mustang Panda", "China", "Espionage",
                "Chinese espionage group targeting government entities in Southeast Asia and Europe",
                new[] { "Bronze President", "Stately Taurus", "TA416", "RedDelta", "TEMP.Hex" },
                new[] { "Government", "NGO", "Telecom", "Think Tanks" },
                new[] { "Southeast Asia", "Europe", "Mongolia", "Myanmar" },
                new[] { "T1566.001", "T1204.002", "T1059.001", "T1547.001", "T1574.002" },
                new[] { "PlugX", "Cobalt Strike" },
                new[] { "PlugX", "Hodur", "TONEINS", "TONESHELL", "Korplug" },
                ThreatSeverity.High, true));

            _actors.Add(Create("SideWinder", "India", "Espionage",
                "Indian state-linked group targeting Pakistan and Chinese military organizations",
                new[] { "Rattlesnake", "T-APT-04", "Razor Tiger" },
                new[] { "Government", "Military", "Diplomatic" },
                new[] { "Pakistan", "China", "Nepal", "Sri Lanka", "Afghanistan" },
                new[] { "T1566.001", "T1203", "T1059.001", "T1059.005", "T1071.001" },
                new[] { "Cobalt Strike" },
                new[] { "WarHawk", "SideWinder.StealerPy" },
                ThreatSeverity.Medium, true));

            _actors.Add(Create("BlackTech", "China", "Espionage",
                "Chinese group targeting technology and government sectors in East Asia",
                new[] { "Palmerworm", "TEMP.Overboard", "Circuit Panda", "Manga Taurus" },
                new[] { "Technology", "Government", "Defense", "Electronics", "Media" },
                new[] { "Japan", "Taiwan", "USA" },
                new[] { "T1190", "T1199", "T1078", "T1059.001", "T1574.002", "T1090" },
                new[] { "Cobalt Strike", "Mimikatz", "PsExec" },
                new[] { "BendyBear", "SpiderPig", "PLEAD", "TSCookie", "FakeDead" },
                ThreatSeverity.High, true));

            _actors.Add(Create("Moses Staff", "Iran", "Sabotage",
                "Iranian group conducting destructive attacks against Israel",
                new[] { "Marigold Sandstorm", "DEV-0500" },
                new[] { "Government", "Technology", "Financial", "Transportation" },
                new[] { "Israel" },
                new[] { "T1190", "T1486", "T1485", "T1059.001", "T1078" },
                new[] { "Impacket", "PsExec" },
                new[] { "StrifeWater", "PyDCrypt", "DCSrv" },
                ThreatSeverity.High, true));

            _actors.Add(Create("Agrius", "Iran", "Sabotage",
                "Iranian group using ransomware as cover for destructive wiper attacks",
                new[] { "Pink Sandstorm", "DEV-0227", "BlackShadow" },
                new[] { "Technology", "Diamond", "Government", "Education" },
                new[] { "Israel", "South Africa", "Hong Kong" },
                new[] { "T1190", "T1485", "T1486", "T1078", "T1059.001" },
                new[] { "Mimikatz", "Sqlmap", "Nmap" },
                new[] { "Apostle", "Fantasy", "Moneybird", "IPsec Helper" },
                ThreatSeverity.High, true));

            _actors.Add(Create("TA577", "Unknown", "Financial",
                "Prolific initial access broker distributing QakBot and Pikabot",
                new[] { "Water Curupira" },
                new[] { "Financial", "Manufacturing", "Technology", "Healthcare" },
                new[] { "Global", "USA", "Europe" },
                new[] { "T1566.001", "T1204.002", "T1059.001", "T1071.001", "T1105" },
                new[] { "Cobalt Strike" },
                new[] { "QakBot", "Pikabot", "IcedID", "SystemBC" },
                ThreatSeverity.High, true));

            // Its only alias equals its name, so the alias dictionary holds a key that GetActor
            // never reaches: the name lookup succeeds first.
            _actors.Add(Create("TA578", "Unknown", "Financial",
                "Initial access broker using thread hijacking and contact forms",
                new[] { "TA578" },
                new[] { "Financial", "Technology", "Manufacturing" },
                new[] { "Global" },
                new[] { "T1566.001", "T1204.002", "T1059.001", "T1105" },
                new[] { "Cobalt Strike" },
                new[] { "BumbleBee", "IcedID", "BazarLoader" },
                ThreatSeverity.High, true));

            // Aliases are matched as whole strings, so the parenthesised text is part of the key.
            // GetActor("Vice Society") finds the Vice Society entry by name, not this one.
            _actors.Add(Create("Rhysida", "Unknown", "Financial/Ransomware",
                "Ransomware group targeting healthcare and government worldwide",
                new[] { "Vice Society (possible link)" },
                new[] { "Healthcare", "Government", "Education", "Manufacturing" },
                new[] { "Global", "USA", "Europe", "South America" },
                new[] { "T1190", "T1078", "T1486", "T1059.001", "T1021.002" },
                new[] { "Cobalt Strike", "Mimikatz", "PsExec", "SystemBC" },
                new[] { "Rhysida" },
                ThreatSeverity.High, true));

            // The name also appears as a malware string here and in FIN12, so a tool "Play" in
            // AttributeAttack scores both entries. SearchByTool("Play") finds neither, since it
            // ignores malware and neither entry lists the string among its tools.
            _actors.Add(Create("Play", "Unknown", "Financial/Ransomware",
                "Ransomware group known for double extortion and public sector targets",
                new[] { "PlayCrypt", "Balloonfly" },
                new[] { "Government", "Technology", "Manufacturing", "Telecom" },
                new[] { "Global", "USA", "Europe", "Latin America" },
                new[] { "T1190", "T1078", "T1486", "T1059.001", "T1021.002", "T1562.001" },
                new[] { "Cobalt Strike", "Mimikatz", "PsExec", "AdFind", "Grixba" },
                new[] { "Play", "Grixba" },
                ThreatSeverity.High, true));

            _actors.Add(Create("Royal", "Russia", "Financial/Ransomware",
                "Ransomware group formed by former Conti members with callback phishing",
                new[] { "DEV-0569", "Blacksuit" },
                new[] { "Healthcare", "Manufacturing", "Government", "Technology" },
                new[] { "USA", "Europe" },
                new[] { "T1566.001", "T1059.001", "T1486", "T1078", "T1021.002" },
                new[] { "Cobalt Strike", "Mimikatz", "QakBot", "BatLoader" },
                new[] { "Royal", "BlackSuit" },
                ThreatSeverity.High, true));

            _actors.Add(Create("Vice Society", "Unknown", "Financial/Ransomware",
                "Ransomware group heavily targeting the education sector",
                new[] { "DEV-0832", "Vanilla Tempest" },
                new[] { "Education", "Healthcare", "Government" },
                new[] { "USA", "Europe", "Australia" },
                new[] { "T1190", "T1078", "T1486", "T1059.001", "T1021.001" },
                new[] { "Cobalt Strike", "Mimikatz", "SystemBC" },
                new[] { "Hello Kitty", "Zeppelin", "Vice Society custom" },
                ThreatSeverity.High, true));

            _actors.Add(Create("BianLian", "Unknown", "Financial/Ransomware",
                "Ransomware group that shifted to pure data extortion after decryptor release",
                new[] { "BianLian" },
                new[] { "Healthcare", "Financial", "Legal", "Manufacturing" },
                new[] { "USA", "Europe", "Australia" },
                new[] { "T1190", "T1078", "T1059.001", "T1048", "T1567" },
                new[] { "Cobalt Strike", "Mimikatz", "Rclone", "WinSCP" },
                new[] { "BianLian" },
                ThreatSeverity.High, true));

            _actors.Add(Create("Akira", "Unknown", "Financial/Ransomware",
                "Ransomware group with ties to former Conti operators targeting SMBs",
                new[] { "Storm-1567" },
                new[] { "Manufacturing", "Technology", "Professional Services", "Healthcare" },
                new[] { "USA", "Europe", "Australia" },
                new[] { "T1190", "T1133", "T1078", "T1486", "T1059.001" },
                new[] { "Cobalt Strike", "Mimikatz", "PCHunter", "Rclone", "AnyDesk" },
                new[] { "Akira", "Megazord" },
                ThreatSeverity.High, true));

            // Created with Medium severity. No method in this class filters or ranks by Severity,
            // so it has no effect on search or attribution results.
            _actors.Add(Create("8Base", "Unknown", "Financial/Ransomware",
                "Ransomware group using Phobos variant targeting small businesses",
                new[] { "8Base Group" },
                new[] { "Manufacturing", "Professional Services", "Technology" },
                new[] { "USA", "Brazil", "Europe" },
                new[] { "T1566.001", "T1078", "T1486", "T1059.001" },
                new[] { "Cobalt Strike", "SmokeLoader" },
                new[] { "Phobos", "SmokeLoader" },
                ThreatSeverity.Medium, true));

            // Some names appear in both its Tools and AssociatedMalware lists, so each of them
            // earns 6 here in AttributeAttack.
            _actors.Add(Create("BlackBasta", "Russia", "Financial/Ransomware",
                "Ransomware group formed from ex-Conti members using QakBot for access",
                new[] { "Storm-0506", "Cardinal" },
                new[] { "Manufacturing", "Technology", "Healthcare", "Financial" },
                new[] { "USA", "Europe", "Australia" },
                new[] { "T1566.001", "T1078", "T1486", "T1059.001", "T1021.002", "T1055" },
                new[] { "Cobalt Strike", "Mimikatz", "QakBot", "SystemBC", "Rclone" },
                new[] { "BlackBasta", "QakBot", "SystemBC" },
                ThreatSeverity.Critical, true));

            _actors.Add(Create("Medusa", "Unknown", "Financial/Ransomware",
                "Ransomware group operating a leak site and targeting diverse sectors",
                new[] { "MedusaLocker (different)", "Medusa Blog" },
                new[] { "Education", "Healthcare", "Government", "Technology" },
                new[] { "Global", "USA", "Europe" },
                new[] { "T1190", "T1078", "T1486", "T1059.001", "T1021.001" },
                new[] { "Cobalt Strike", "Mimikatz", "PsExec" },
                new[] { "Medusa" },
                ThreatSeverity.High, true));

            // As with TA578, its only alias equals its name. Its malware strings are multi-word
            // phrases, so an exact tool match in AttributeAttack needs the full phrase.
            _actors.Add(Create("Hunters International", "Unknown", "Financial/Ransomware",
                "Ransomware group that acquired and rebranded Hive ransomware code",
                new[] { "Hunters International" },
                new[] { "Healthcare", "Manufacturing", "Technology", "Government" },
                new[] { "Global", "USA", "Europe" },
                new[] { "T1190", "T1078", "T1486", "T1059.001", "T1567" },
                new[] { "Cobalt Strike", "Mimikatz", "Rclone" },
                new[] { "Hunters International ransomware", "Hive derivative" },
                ThreatSeverity.High, true));
        }
    }
}
