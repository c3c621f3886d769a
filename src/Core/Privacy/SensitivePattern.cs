/*
 * Describes one named, categorised regular expression used to recognise sensitive data, paired
 * with a sensitivity level.
 */
using System.Collections.Concurrent;
using System.Management;

using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Quarivio.Core.ThreatIntel;
using Quarivio.Models;

namespace Quarivio.Core.Privacy
{
    public class SensitivePattern
    {
        public string Name { get; set; }
        public Regex Pattern { get; set; }
        public DataSensitivity Sensitivity { get; set; }
        public string Category { get; set; }

        public SensitivePattern(string name, string pattern, DataSensitivity sensitivity, string category)
        {
            Name = name;
            // The pattern string is compiled once here and matches case-insensitively, so an
            // invalid pattern throws from the constructor.
            Pattern = new Regex(pattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);
            Sensitivity = sensitivity;
            Category = category;
        }
    }
}
