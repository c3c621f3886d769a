/*
 * Holds a software name, its latest version and a match pattern, stored exactly as passed to the
 * constructor.
 */
namespace Quarivio.Core.Vulnerability
{
    public class KnownSoftwareVersion
    {
        public string Name { get; set; }
        public string LatestVersion { get; set; }
        public string MatchPattern { get; set; }

        public KnownSoftwareVersion(string name, string latestVersion, string matchPattern)
        {
            Name = name;
            LatestVersion = latestVersion;
            MatchPattern = matchPattern;
        }
    }
}
