using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Quarivio.Core.Logging;

namespace Quarivio.Core.Privacy
{
    /// <summary>
    /// Known tracker domain and its blocking state.
    /// </summary>
    public class TrackerInfo
    {
        public string Domain { get; set; }
        public TrackerCategory Category { get; set; }
        public bool IsBlocked { get; set; }
        public string Description { get; set; }
        public DateTime BlockedAt { get; set; }

        /// <summary>
        /// BlockedAt is left at DateTime.MinValue until set, and it is not UTC-stamped like the
        /// other event types.
        /// </summary>
        public TrackerInfo()
        {
            Domain = string.Empty;
            Description = string.Empty;
        }

        /// <summary>
        /// Trackers created this way start unblocked.
        /// </summary>
        public TrackerInfo(string domain, TrackerCategory category, string description)
        {
            Domain = domain;
            Category = category;
            Description = description;
            IsBlocked = false;
        }
    }

    /// <summary>
    /// Aggregate blocking counts. Both dictionaries start empty, so read missing categories with
    /// TryGetValue rather than the indexer.
    /// </summary>
    public class TrackerStats
    {
        public int TotalTrackers { get; set; }
        public int BlockedTrackers { get; set; }
        public Dictionary<TrackerCategory, int> ByCategory { get; set; }
        public Dictionary<TrackerCategory, int> BlockedByCategory { get; set; }

        public TrackerStats()
        {
            ByCategory = new Dictionary<TrackerCategory, int>();
            BlockedByCategory = new Dictionary<TrackerCategory, int>();
        }
    }
}

namespace Quarivio.Core.Privacy
{
    /// <summary>
    /// Blocks tracker domains system-wide by keeping its own marked lines in the hosts file. The
    /// catalog is fixed; the chosen categories decide which of its domains are written. Every
    /// transition is written atomically (temporary file, File.Replace with a backup), read back
    /// and, on any failure, rolled back, so the enforced state is always what the file holds.
    /// Lines without the marker belong to the user and are never changed.
    /// </summary>
    public sealed class TrackerBlocker
    {
        /// <summary>
        /// Only lines ending with this marker are written or removed. It differs from the DNS
        /// sinkhole's marker, so the two never remove each other's lines.
        /// </summary>
        private const string TrackerMarker = "# QUARIVIO_TRACKER";
        private const int MaximumHostsFileBytes = 4 * 1024 * 1024;

        private readonly string _hostsFilePath;
        private readonly object _lock = new object();
        private readonly List<TrackerInfo> _catalog;
        private HashSet<TrackerCategory> _profile = new HashSet<TrackerCategory>();

        /// <summary>True while the verified hosts file holds at least one tracker line.</summary>
        public bool IsEnforcing { get; private set; }

        /// <summary>Number of tracker lines found in the hosts file at the last readback.</summary>
        public int EnforcedDomainCount { get; private set; }

        /// <summary>
        /// True when the last transition was committed and verified. Starts false: nothing has
        /// been verified until the first transition.
        /// </summary>
        public bool EnforcementHealthy { get; private set; }

        /// <summary>True when the last transition failed because the hosts-file ACL denied access.</summary>
        public bool EnforcementBlockedByAccessPolicy { get; private set; }

        public string LastRuntimeError { get; private set; }

        public TrackerBlocker()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "System32", "drivers", "etc", "hosts"))
        {
        }

        internal TrackerBlocker(string hostsFilePath)
        {
            if (string.IsNullOrWhiteSpace(hostsFilePath) || !Path.IsPathRooted(hostsFilePath))
                throw new ArgumentException("A rooted hosts-file path is required.", nameof(hostsFilePath));
            _hostsFilePath = Path.GetFullPath(hostsFilePath);
            _catalog = BuildCatalog();
        }

        /// <summary>
        /// Enforces exactly the catalog domains of the given categories (an empty or null set
        /// removes them all). A failed transition keeps whatever the file still holds in force.
        /// </summary>
        public void SetCategoryProfile(TrackerCategory[] categories)
        {
            lock (_lock)
            {
                _profile = new HashSet<TrackerCategory>(categories ?? Array.Empty<TrackerCategory>());
                var domains = _catalog
                    .Where(t => _profile.Contains(t.Category))
                    .Select(t => t.Domain)
                    .ToList();
                Commit(domains);
            }
        }

        /// <summary>Removes every tracker line from the hosts file.</summary>
        public void RemoveAllBlocks()
        {
            lock (_lock)
            {
                _profile = new HashSet<TrackerCategory>();
                Commit(new List<string>());
            }
        }

        private void Commit(List<string> domains)
        {
            DateTime now = DateTime.UtcNow;
            try
            {
                RewriteManagedLines(domains);
                EnforcementHealthy = true;
                EnforcementBlockedByAccessPolicy = false;
                LastRuntimeError = null;
                foreach (var t in _catalog)
                {
                    t.IsBlocked = _profile.Contains(t.Category);
                    t.BlockedAt = t.IsBlocked ? now : DateTime.MinValue;
                }
            }
            catch (Exception ex)
            {
                EnforcementHealthy = false;
                EnforcementBlockedByAccessPolicy = ex is UnauthorizedAccessException;
                LastRuntimeError = ex.Message;
                try { EventLogger.Instance.Warning("TrackerBlocker", "Hosts-file transition failed: " + ex.Message); } catch { }
            }

            // The counts always come from the file itself, so after a failure they still show
            // what remains in force.
            try
            {
                int count = ReadHosts().Split('\n').Count(IsManagedLine);
                EnforcedDomainCount = count;
                IsEnforcing = count > 0;
            }
            catch (Exception ex)
            {
                EnforcementHealthy = false;
                LastRuntimeError ??= ex.Message;
            }
        }

        private string ReadHosts()
        {
            var info = new FileInfo(_hostsFilePath);
            if (!info.Exists || info.Length > MaximumHostsFileBytes)
                throw new IOException("The Windows hosts file is missing or exceeds the safety limit.");
            return File.ReadAllText(_hostsFilePath, new UTF8Encoding(false, true))
                .Replace("\r\n", "\n").Replace('\r', '\n');
        }

        private void RewriteManagedLines(List<string> domains)
        {
            string original = ReadHosts();
            var lines = original.Split('\n').ToList();
            var retained = lines.Where(l => !IsManagedLine(l)).ToList();
            var wanted = new SortedSet<string>(domains, StringComparer.OrdinalIgnoreCase);

            // Nothing to change: the file already holds exactly the wanted lines, so no write
            // (and no administrator right) is needed.
            var present = new SortedSet<string>(lines.Where(IsManagedLine)
                .Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(parts => parts.Length > 1 ? parts[1] : string.Empty),
                StringComparer.OrdinalIgnoreCase);
            if (present.SetEquals(wanted))
                return;

            while (retained.Count > 0 && retained[retained.Count - 1].Length == 0)
                retained.RemoveAt(retained.Count - 1);
            if (wanted.Count > 0 && retained.Count > 0)
                retained.Add(string.Empty);
            foreach (var domain in wanted)
                retained.Add("0.0.0.0 " + domain + " " + TrackerMarker);

            string updated = string.Join(Environment.NewLine, retained) + Environment.NewLine;
            if (Encoding.UTF8.GetByteCount(updated) > MaximumHostsFileBytes)
                throw new IOException("The updated Windows hosts file exceeds the safety limit.");

            string directory = Path.GetDirectoryName(_hostsFilePath)
                ?? throw new IOException("The Windows hosts path has no parent directory.");
            string temporaryPath = Path.Combine(directory, ".quarivio-tracker-" + Guid.NewGuid().ToString("N") + ".tmp");
            string backupPath = Path.Combine(directory, ".quarivio-tracker-" + Guid.NewGuid().ToString("N") + ".bak");
            bool replaced = false;
            try
            {
                using (var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 4 * 1024, FileOptions.WriteThrough))
                using (var writer = new StreamWriter(output, new UTF8Encoding(false)))
                {
                    writer.Write(updated);
                    writer.Flush();
                    output.Flush(flushToDisk: true);
                }

                // File.Replace keeps the hosts file's own ACL and attributes on Windows.
                File.Replace(temporaryPath, _hostsFilePath, backupPath, ignoreMetadataErrors: true);
                replaced = true;

                string committed = File.ReadAllText(_hostsFilePath, new UTF8Encoding(false, true));
                if (!string.Equals(committed, updated, StringComparison.Ordinal))
                    throw new IOException("The committed tracker block list failed readback verification.");
            }
            catch
            {
                if (replaced && File.Exists(backupPath))
                {
                    try { File.Replace(backupPath, _hostsFilePath, null, ignoreMetadataErrors: true); }
                    catch { }
                }
                throw;
            }
            finally
            {
                try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
                try { if (File.Exists(backupPath)) File.Delete(backupPath); } catch { }
            }
        }

        private static bool IsManagedLine(string line)
        {
            return !string.IsNullOrEmpty(line) && line.TrimEnd().EndsWith(TrackerMarker, StringComparison.Ordinal);
        }

        /// <summary>
        /// Tracker hosts by category. Hosts files match whole names only, so the exact serving
        /// hosts are listed; the first-party sites themselves are never in the catalog.
        /// </summary>
        private static List<TrackerInfo> BuildCatalog()
        {
            var list = new List<TrackerInfo>();
            void Add(TrackerCategory category, string description, params string[] domains)
            {
                foreach (var d in domains)
                    list.Add(new TrackerInfo(d, category, description));
            }

            Add(TrackerCategory.Advertising, "Google ad serving",
                "doubleclick.net", "ad.doubleclick.net", "googleads.g.doubleclick.net", "stats.g.doubleclick.net",
                "pagead2.googlesyndication.com", "tpc.googlesyndication.com", "googleadservices.com",
                "www.googleadservices.com", "adservice.google.com");
            Add(TrackerCategory.Advertising, "Ad exchanges and networks",
                "adnxs.com", "ib.adnxs.com", "adsrvr.org", "match.adsrvr.org", "criteo.com", "static.criteo.net",
                "bidswitch.net", "ads.pubmatic.com", "rubiconproject.com", "openx.net", "casalemedia.com",
                "smartadserver.com", "moatads.com", "advertising.com", "ads.yahoo.com",
                "amazon-adsystem.com", "aax.amazon-adsystem.com", "taboola.com", "cdn.taboola.com",
                "outbrain.com", "widgets.outbrain.com", "ads-twitter.com", "static.ads-twitter.com",
                "ads.linkedin.com", "an.facebook.com");
            Add(TrackerCategory.Analytics, "Web analytics",
                "google-analytics.com", "www.google-analytics.com", "ssl.google-analytics.com",
                "googletagmanager.com", "www.googletagmanager.com", "static.hotjar.com", "script.hotjar.com",
                "api.mixpanel.com", "cdn.mxpnl.com", "cdn.segment.com", "api.segment.io", "api.amplitude.com",
                "quantserve.com", "scorecardresearch.com", "sb.scorecardresearch.com", "bat.bing.com",
                "mc.yandex.ru");
            Add(TrackerCategory.Social, "Social network tracking pixels and widgets",
                "connect.facebook.net", "pixel.facebook.com", "platform.twitter.com", "analytics.twitter.com",
                "platform.linkedin.com", "px.ads.linkedin.com");
            Add(TrackerCategory.Fingerprinting, "Browser and device fingerprinting",
                "fpjs.io", "api.fpjs.io", "fpnpmcdn.net", "h.online-metrix.net", "mpsnare.iesnare.com");
            Add(TrackerCategory.ContentDelivery, "Tag managers served from tracking CDNs",
                "tags.tiqcdn.com", "assets.adobedtm.com", "cdn.krxd.net");
            Add(TrackerCategory.CustomerInteraction, "Chat and engagement widgets that track visitors",
                "widget.intercom.io", "js.driftt.com", "embed.tawk.to", "js.hs-analytics.net");
            Add(TrackerCategory.EmailTracking, "E-mail open and read tracking",
                "mailtrack.io", "t.yesware.com", "mailfoogae.appspot.com", "emltrk.com", "getnotify.com",
                "readnotify.com", "didtheyreadit.com", "spypig.com");
            Add(TrackerCategory.CryptocurrencyMining, "In-browser cryptocurrency miners",
                "coinhive.com", "coin-hive.com", "authedmine.com", "crypto-loot.com", "cryptoloot.pro",
                "jsecoin.com", "webminepool.com", "minero.cc", "coinimp.com", "www.coinimp.com", "ppoi.org",
                "monerominer.rocks");
            return list;
        }
    }
}
