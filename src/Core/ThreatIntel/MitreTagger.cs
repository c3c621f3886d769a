using System;
using System.Collections.Generic;
using Quarivio.Models;

namespace Quarivio.Core.ThreatIntel
{
    /// <summary>
    /// Stamps a detection with its MITRE ATT&amp;CK id and the tactic that id belongs to, taken
    /// from the MitreAttackMapper catalogue. Tactic ids (TA…) name the tactic directly.
    /// </summary>
    internal static class MitreTagger
    {
        private static readonly Lazy<MitreAttackMapper> Catalogue =
            new Lazy<MitreAttackMapper>(() => new MitreAttackMapper());

        /// <summary>The ATT&amp;CK Enterprise tactic ids, named as the catalogue names them.</summary>
        private static readonly Dictionary<string, string> Tactics =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["TA0043"] = "Reconnaissance",
                ["TA0042"] = "Resource Development",
                ["TA0001"] = "Initial Access",
                ["TA0002"] = "Execution",
                ["TA0003"] = "Persistence",
                ["TA0004"] = "Privilege Escalation",
                ["TA0005"] = "Defense Evasion",
                ["TA0006"] = "Credential Access",
                ["TA0007"] = "Discovery",
                ["TA0008"] = "Lateral Movement",
                ["TA0009"] = "Collection",
                ["TA0011"] = "Command and Control",
                ["TA0010"] = "Exfiltration",
                ["TA0040"] = "Impact",
            };

        /// <summary>
        /// Sets MitreTechniqueId to the id and MitreTactic to its tactic. A sub-technique the
        /// catalogue lacks takes its parent technique's tactic; an id that is neither known nor a
        /// tactic leaves the threat unchanged.
        /// </summary>
        internal static void Tag(ThreatInfo threat, string attackId)
        {
            if (threat == null || string.IsNullOrWhiteSpace(attackId)) return;
            string id = attackId.Trim().ToUpperInvariant();

            if (Tactics.TryGetValue(id, out string tacticName))
            {
                threat.MitreTechniqueId = id;
                threat.MitreTactic = tacticName;
                return;
            }

            MitreAttackTechnique technique = Catalogue.Value.GetTechnique(id);
            int dot = id.IndexOf('.');
            if (technique == null && dot > 0)
                technique = Catalogue.Value.GetTechnique(id.Substring(0, dot));
            if (technique == null) return;

            threat.MitreTechniqueId = id;
            threat.MitreTactic = technique.Tactic;
        }
    }
}
