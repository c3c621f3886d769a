/*
 * Classifies web addresses, downloads and script text into categories and risk scores for browser
 * protection. CategorizeUrl extracts the lowercase host and checks the user whitelist and then the
 * blacklist. It then looks the host up in a built-in host-to-category table, walking from the full
 * host up through its parent domains, adds heuristic scores and applies per-category blocking
 * rules. CheckDownload scores a file name by its extension and shape and feeds the source URL
 * through CategorizeUrl, while AnalyzeJavaScript adds up regex and counting heuristics over script
 * text. The whitelist, blacklist and blocking rules are shared mutable state changed through the
 * public Add, Remove and Set methods, while the built-in tables are filled once in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Quarivio.Core.Privacy
{
    /// <summary>
    /// URL categories.
    /// </summary>
    public enum UrlCategory
    {
        /// <summary>
        /// Fallback for an empty URL or for a host with no entry for itself or any parent domain.
        /// It is also the only category that earns the login-keyword bonus in URL scoring and the
        /// extra download risk for dangerous file types.
        /// </summary>
        Unknown,
        Safe,
        Malware,
        Phishing,
        Adult,
        Gambling,
        FileSharing,
        Advertising,
        Tracking,
        Social,
        News,
        Shopping,
        Finance,
        Cryptocurrency,
        Streaming,
        Gaming,
        Education,
        Government,
        Technology,
        Entertainment,
        Messaging,
        Cloud,
        VPN,
        ProxyService
    }

    /// <summary>
    /// Web shield engine for browser protection.
    /// </summary>
    public class WebShieldEngine
    {
        /// <summary>
        /// Built-in map from full host name to category, compared case-insensitively; filled once
        /// by InitializeDomainCategories and only read afterwards.
        /// </summary>
        private readonly Dictionary<string, UrlCategory> _domainCategories;
        /// <summary>
        /// Per-category block flag; a category with no entry here leaves IsBlocked untouched in
        /// CategorizeUrl and reads as not blocked in IsCategoryBlocked.
        /// </summary>
        private readonly Dictionary<UrlCategory, bool> _blockingRules;
        /// <summary>
        /// User-managed host set matched against the exact extracted host, case-insensitively, so
        /// an entry does not cover its subdomains; it is checked before the blacklist and so wins
        /// over it.
        /// </summary>
        private readonly HashSet<string> _whitelist;
        /// <summary>
        /// AddToWhitelist and AddToBlacklist each take the host out of the other set, so a host
        /// added through them sits in only one of the two.
        /// </summary>
        private readonly HashSet<string> _blacklist;
        /// <summary>
        /// Holds extensions with the leading dot, in the form Path.GetExtension returns them; the
        /// comparer ignores case, so ".EXE" also matches.
        /// </summary>
        private readonly HashSet<string> _dangerousExtensions;
        /// <summary>
        /// A pattern that matches anywhere in the script adds its weight once, however many times
        /// it occurs.
        /// </summary>
        private readonly List<Regex> _maliciousJsPatterns;
        /// <summary>
        /// Guards the whitelist and blacklist and writes to the blocking rules.
        /// </summary>
        private readonly object _lock = new object();

        public WebShieldEngine()
        {
            _domainCategories = new Dictionary<string, UrlCategory>(StringComparer.OrdinalIgnoreCase);
            _blockingRules = new Dictionary<UrlCategory, bool>();
            _whitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _blacklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _dangerousExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _maliciousJsPatterns = new List<Regex>();

            // The four fill steps must stay after the assignments above because they write into
            // those collections; none of them depends on another, so their order among themselves
            // does not matter.
            InitializeDomainCategories();
            InitializeDefaultBlockingRules();
            InitializeDangerousExtensions();
            InitializeMaliciousJsPatterns();
        }

        /// <summary>
        /// Pre-populates known domain to category mappings.
        /// </summary>
        private void InitializeDomainCategories()
        {
            // Major websites
            _domainCategories["google.com"] = UrlCategory.Safe;
            // Keys are whole hosts, not suffix patterns. CategorizeUrl tries the full host first
            // and then strips one leading label at a time, so a key also covers every host beneath
            // it unless a more specific key exists.
            _domainCategories["google.co.uk"] = UrlCategory.Safe;
            _domainCategories["google.de"] = UrlCategory.Safe;
            _domainCategories["google.fr"] = UrlCategory.Safe;
            _domainCategories["google.co.jp"] = UrlCategory.Safe;
            _domainCategories["bing.com"] = UrlCategory.Safe;
            _domainCategories["duckduckgo.com"] = UrlCategory.Safe;
            _domainCategories["yahoo.com"] = UrlCategory.Safe;
            _domainCategories["wikipedia.org"] = UrlCategory.Education;
            _domainCategories["wikimedia.org"] = UrlCategory.Education;
            _domainCategories["stackoverflow.com"] = UrlCategory.Technology;
            _domainCategories["github.com"] = UrlCategory.Technology;
            _domainCategories["gitlab.com"] = UrlCategory.Technology;
            _domainCategories["bitbucket.org"] = UrlCategory.Technology;
            _domainCategories["microsoft.com"] = UrlCategory.Technology;
            _domainCategories["apple.com"] = UrlCategory.Technology;
            _domainCategories["mozilla.org"] = UrlCategory.Technology;
            _domainCategories["w3.org"] = UrlCategory.Technology;
            _domainCategories["npmjs.com"] = UrlCategory.Technology;
            _domainCategories["pypi.org"] = UrlCategory.Technology;
            _domainCategories["nuget.org"] = UrlCategory.Technology;
            _domainCategories["docker.com"] = UrlCategory.Technology;
            // A subdomain key such as this one is reached by the exact lookup or an earlier step
            // of the parent walk, so for hosts beneath it it overrides whatever category its
            // parent domain has.
            _domainCategories["aws.amazon.com"] = UrlCategory.Technology;
            _domainCategories["azure.microsoft.com"] = UrlCategory.Technology;
            _domainCategories["cloud.google.com"] = UrlCategory.Technology;
            _domainCategories["digitalocean.com"] = UrlCategory.Technology;
            _domainCategories["heroku.com"] = UrlCategory.Technology;
            _domainCategories["facebook.com"] = UrlCategory.Social;
            _domainCategories["instagram.com"] = UrlCategory.Social;
            _domainCategories["twitter.com"] = UrlCategory.Social;
            _domainCategories["x.com"] = UrlCategory.Social;
            _domainCategories["linkedin.com"] = UrlCategory.Social;
            _domainCategories["reddit.com"] = UrlCategory.Social;
            _domainCategories["pinterest.com"] = UrlCategory.Social;
            _domainCategories["tumblr.com"] = UrlCategory.Social;
            _domainCategories["snapchat.com"] = UrlCategory.Social;
            _domainCategories["tiktok.com"] = UrlCategory.Social;
            _domainCategories["mastodon.social"] = UrlCategory.Social;
            _domainCategories["threads.net"] = UrlCategory.Social;
            _domainCategories["discord.com"] = UrlCategory.Social;
            _domainCategories["whatsapp.com"] = UrlCategory.Messaging;
            _domainCategories["telegram.org"] = UrlCategory.Messaging;
            _domainCategories["signal.org"] = UrlCategory.Messaging;
            _domainCategories["slack.com"] = UrlCategory.Messaging;
            _domainCategories["cnn.com"] = UrlCategory.News;
            _domainCategories["bbc.com"] = UrlCategory.News;
            _domainCategories["bbc.co.uk"] = UrlCategory.News;
            _domainCategories["reuters.com"] = UrlCategory.News;
            _domainCategories["apnews.com"] = UrlCategory.News;
            _domainCategories["nytimes.com"] = UrlCategory.News;
            _domainCategories["washingtonpost.com"] = UrlCategory.News;
            _domainCategories["theguardian.com"] = UrlCategory.News;
            _domainCategories["foxnews.com"] = UrlCategory.News;
            _domainCategories["nbcnews.com"] = UrlCategory.News;
            _domainCategories["abcnews.go.com"] = UrlCategory.News;
            _domainCategories["bloomberg.com"] = UrlCategory.Finance;
            _domainCategories["cnbc.com"] = UrlCategory.Finance;
            _domainCategories["wsj.com"] = UrlCategory.Finance;
            _domainCategories["ft.com"] = UrlCategory.Finance;
            _domainCategories["amazon.com"] = UrlCategory.Shopping;
            _domainCategories["ebay.com"] = UrlCategory.Shopping;
            _domainCategories["walmart.com"] = UrlCategory.Shopping;
            _domainCategories["target.com"] = UrlCategory.Shopping;
            _domainCategories["bestbuy.com"] = UrlCategory.Shopping;
            _domainCategories["etsy.com"] = UrlCategory.Shopping;
            _domainCategories["shopify.com"] = UrlCategory.Shopping;
            _domainCategories["aliexpress.com"] = UrlCategory.Shopping;
            _domainCategories["wish.com"] = UrlCategory.Shopping;
            _domainCategories["newegg.com"] = UrlCategory.Shopping;
            _domainCategories["paypal.com"] = UrlCategory.Finance;
            _domainCategories["stripe.com"] = UrlCategory.Finance;
            _domainCategories["chase.com"] = UrlCategory.Finance;
            _domainCategories["bankofamerica.com"] = UrlCategory.Finance;
            _domainCategories["wellsfargo.com"] = UrlCategory.Finance;
            _domainCategories["citi.com"] = UrlCategory.Finance;
            _domainCategories["capitalone.com"] = UrlCategory.Finance;
            _domainCategories["fidelity.com"] = UrlCategory.Finance;
            _domainCategories["schwab.com"] = UrlCategory.Finance;
            _domainCategories["robinhood.com"] = UrlCategory.Finance;
            _domainCategories["coinbase.com"] = UrlCategory.Cryptocurrency;
            _domainCategories["binance.com"] = UrlCategory.Cryptocurrency;
            _domainCategories["kraken.com"] = UrlCategory.Cryptocurrency;
            _domainCategories["blockchain.com"] = UrlCategory.Cryptocurrency;
            _domainCategories["bitcoin.org"] = UrlCategory.Cryptocurrency;
            _domainCategories["ethereum.org"] = UrlCategory.Cryptocurrency;
            _domainCategories["coingecko.com"] = UrlCategory.Cryptocurrency;
            _domainCategories["youtube.com"] = UrlCategory.Streaming;
            _domainCategories["netflix.com"] = UrlCategory.Streaming;
            _domainCategories["twitch.tv"] = UrlCategory.Streaming;
            _domainCategories["hulu.com"] = UrlCategory.Streaming;
            _domainCategories["disneyplus.com"] = UrlCategory.Streaming;
            _domainCategories["hbomax.com"] = UrlCategory.Streaming;
            _domainCategories["spotify.com"] = UrlCategory.Streaming;
            _domainCategories["soundcloud.com"] = UrlCategory.Streaming;
            _domainCategories["vimeo.com"] = UrlCategory.Streaming;
            _domainCategories["crunchyroll.com"] = UrlCategory.Streaming;
            _domainCategories["primevideo.com"] = UrlCategory.Streaming;
            _domainCategories["steampowered.com"] = UrlCategory.Gaming;
            _domainCategories["epicgames.com"] = UrlCategory.Gaming;
            _domainCategories["roblox.com"] = UrlCategory.Gaming;
            _domainCategories["ea.com"] = UrlCategory.Gaming;
            _domainCategories["blizzard.com"] = UrlCategory.Gaming;
            _domainCategories["gog.com"] = UrlCategory.Gaming;
            _domainCategories["itch.io"] = UrlCategory.Gaming;
            // A registry-style key like this one catches every host under it through the parent
            // walk: a.b.gov.uk tries b.gov.uk and then gov.uk.
            _domainCategories["gov.uk"] = UrlCategory.Government;
            _domainCategories["usa.gov"] = UrlCategory.Government;
            _domainCategories["irs.gov"] = UrlCategory.Government;
            _domainCategories["ssa.gov"] = UrlCategory.Government;
            _domainCategories["fbi.gov"] = UrlCategory.Government;
            _domainCategories["cisa.gov"] = UrlCategory.Government;
            _domainCategories["nist.gov"] = UrlCategory.Government;
            _domainCategories["mit.edu"] = UrlCategory.Education;
            _domainCategories["stanford.edu"] = UrlCategory.Education;
            _domainCategories["harvard.edu"] = UrlCategory.Education;
            _domainCategories["coursera.org"] = UrlCategory.Education;
            _domainCategories["udemy.com"] = UrlCategory.Education;
            _domainCategories["khanacademy.org"] = UrlCategory.Education;
            _domainCategories["edx.org"] = UrlCategory.Education;
            _domainCategories["imdb.com"] = UrlCategory.Entertainment;
            _domainCategories["rottentomatoes.com"] = UrlCategory.Entertainment;
            _domainCategories["espn.com"] = UrlCategory.Entertainment;

            // Known advertising networks
            _domainCategories["doubleclick.net"] = UrlCategory.Advertising;
            // Advertising and tracking entries are labels only by default, since
            // InitializeDefaultBlockingRules sets both categories to not blocked. These hosts are
            // blocked only after SetCategoryBlocking or when their heuristic score reaches 0.8.
            _domainCategories["googlesyndication.com"] = UrlCategory.Advertising;
            _domainCategories["googleadservices.com"] = UrlCategory.Advertising;
            _domainCategories["adnxs.com"] = UrlCategory.Advertising;
            _domainCategories["adsrvr.org"] = UrlCategory.Advertising;
            _domainCategories["advertising.com"] = UrlCategory.Advertising;
            _domainCategories["admob.com"] = UrlCategory.Advertising;
            _domainCategories["moatads.com"] = UrlCategory.Advertising;
            _domainCategories["taboola.com"] = UrlCategory.Advertising;
            _domainCategories["outbrain.com"] = UrlCategory.Advertising;
            _domainCategories["criteo.com"] = UrlCategory.Advertising;
            _domainCategories["rubiconproject.com"] = UrlCategory.Advertising;
            _domainCategories["pubmatic.com"] = UrlCategory.Advertising;
            _domainCategories["openx.net"] = UrlCategory.Advertising;
            _domainCategories["indexexchange.com"] = UrlCategory.Advertising;

            // Known tracking networks
            _domainCategories["google-analytics.com"] = UrlCategory.Tracking;
            _domainCategories["analytics.google.com"] = UrlCategory.Tracking;
            _domainCategories["hotjar.com"] = UrlCategory.Tracking;
            _domainCategories["mixpanel.com"] = UrlCategory.Tracking;
            _domainCategories["segment.io"] = UrlCategory.Tracking;
            _domainCategories["amplitude.com"] = UrlCategory.Tracking;
            _domainCategories["fullstory.com"] = UrlCategory.Tracking;
            _domainCategories["crazyegg.com"] = UrlCategory.Tracking;
            _domainCategories["mouseflow.com"] = UrlCategory.Tracking;
            _domainCategories["luckyorange.com"] = UrlCategory.Tracking;
            _domainCategories["heap.io"] = UrlCategory.Tracking;
            _domainCategories["matomo.org"] = UrlCategory.Tracking;
            _domainCategories["quantserve.com"] = UrlCategory.Tracking;
            _domainCategories["scorecardresearch.com"] = UrlCategory.Tracking;
            _domainCategories["newrelic.com"] = UrlCategory.Tracking;

            // VPN services
            _domainCategories["nordvpn.com"] = UrlCategory.VPN;
            _domainCategories["expressvpn.com"] = UrlCategory.VPN;
            _domainCategories["surfshark.com"] = UrlCategory.VPN;
            _domainCategories["protonvpn.com"] = UrlCategory.VPN;

            // File sharing
            _domainCategories["1337x.to"] = UrlCategory.FileSharing;
            _domainCategories["thepiratebay.org"] = UrlCategory.FileSharing;
            _domainCategories["rarbg.to"] = UrlCategory.FileSharing;
            _domainCategories["yts.mx"] = UrlCategory.FileSharing;

            // Gambling
            _domainCategories["bet365.com"] = UrlCategory.Gambling;
            _domainCategories["pokerstars.com"] = UrlCategory.Gambling;
            _domainCategories["draftkings.com"] = UrlCategory.Gambling;
            _domainCategories["fanduel.com"] = UrlCategory.Gambling;
            _domainCategories["betfair.com"] = UrlCategory.Gambling;
            _domainCategories["williamhill.com"] = UrlCategory.Gambling;
            _domainCategories["888.com"] = UrlCategory.Gambling;
            _domainCategories["paddypower.com"] = UrlCategory.Gambling;
            _domainCategories["bwin.com"] = UrlCategory.Gambling;
            _domainCategories["unibet.com"] = UrlCategory.Gambling;
            _domainCategories["casinoguru.com"] = UrlCategory.Gambling;

            // Malware and security research
            _domainCategories["malware-traffic-analysis.net"] = UrlCategory.Malware;
            // Mapping a host to Malware gives it a base threat score of 0.9 in
            // CalculateUrlThreatScore, which passes the 0.8 cutoff, so such hosts are blocked
            // whatever the blocking rules say.
            _domainCategories["malwaredomainlist.com"] = UrlCategory.Malware;
            _domainCategories["zerodium.com"] = UrlCategory.Malware;
            // Technology gets no base score and has no default block rule, so these hosts are
            // scored only by the generic heuristics.
            _domainCategories["exploit-db.com"] = UrlCategory.Technology;
            _domainCategories["virustotal.com"] = UrlCategory.Technology;
            _domainCategories["hybrid-analysis.com"] = UrlCategory.Technology;
            _domainCategories["any.run"] = UrlCategory.Technology;
            _domainCategories["urlscan.io"] = UrlCategory.Technology;
            _domainCategories["shodan.io"] = UrlCategory.Technology;

            // Communication
            _domainCategories["zoom.us"] = UrlCategory.Messaging;
            _domainCategories["teams.microsoft.com"] = UrlCategory.Messaging;
            _domainCategories["webex.com"] = UrlCategory.Messaging;
            _domainCategories["gotomeeting.com"] = UrlCategory.Messaging;
            _domainCategories["meet.google.com"] = UrlCategory.Messaging;

            // Cloud storage
            _domainCategories["dropbox.com"] = UrlCategory.Technology;
            _domainCategories["box.com"] = UrlCategory.Technology;
            _domainCategories["onedrive.live.com"] = UrlCategory.Technology;
            _domainCategories["drive.google.com"] = UrlCategory.Technology;
            _domainCategories["icloud.com"] = UrlCategory.Technology;
            _domainCategories["mega.nz"] = UrlCategory.FileSharing;
            _domainCategories["mediafire.com"] = UrlCategory.FileSharing;
            _domainCategories["wetransfer.com"] = UrlCategory.Technology;

            // Productivity & Design
            _domainCategories["canva.com"] = UrlCategory.Technology;
            _domainCategories["figma.com"] = UrlCategory.Technology;
            _domainCategories["notion.so"] = UrlCategory.Technology;
            _domainCategories["trello.com"] = UrlCategory.Technology;
            _domainCategories["asana.com"] = UrlCategory.Technology;
            _domainCategories["jira.atlassian.com"] = UrlCategory.Technology;
            _domainCategories["outlook.live.com"] = UrlCategory.Safe;
            _domainCategories["mail.google.com"] = UrlCategory.Safe;
            _domainCategories["protonmail.com"] = UrlCategory.Safe;
            _domainCategories["tutanota.com"] = UrlCategory.Safe;

            // Real Estate & Travel
            _domainCategories["zillow.com"] = UrlCategory.Shopping;
            _domainCategories["airbnb.com"] = UrlCategory.Shopping;
            _domainCategories["booking.com"] = UrlCategory.Shopping;
            _domainCategories["expedia.com"] = UrlCategory.Shopping;
            _domainCategories["uber.com"] = UrlCategory.Shopping;
            _domainCategories["lyft.com"] = UrlCategory.Shopping;
            _domainCategories["doordash.com"] = UrlCategory.Shopping;
            _domainCategories["grubhub.com"] = UrlCategory.Shopping;
        }

        /// <summary>
        /// Sets up default blocking rules for each category.
        /// </summary>
        private void InitializeDefaultBlockingRules()
        {
            // Only Malware and Phishing start out blocked. The false entries below read the same
            // in IsCategoryBlocked as categories left out of this dictionary, such as Social or
            // Streaming.
            _blockingRules[UrlCategory.Malware] = true;
            _blockingRules[UrlCategory.Phishing] = true;
            _blockingRules[UrlCategory.Adult] = false;
            _blockingRules[UrlCategory.Gambling] = false;
            _blockingRules[UrlCategory.Advertising] = false;
            _blockingRules[UrlCategory.Tracking] = false;
            _blockingRules[UrlCategory.FileSharing] = false;
            _blockingRules[UrlCategory.Safe] = false;
            _blockingRules[UrlCategory.Unknown] = false;
        }

        /// <summary>
        /// Sets up list of known dangerous file extensions.
        /// </summary>
        private void InitializeDangerousExtensions()
        {
            // Path.GetExtension returns only the last suffix, so a name like a.exe.txt is checked
            // as .txt here; the double-extension test in CheckDownload scores that inner dot
            // separately.
            _dangerousExtensions.Add(".exe");
            _dangerousExtensions.Add(".msi");
            _dangerousExtensions.Add(".bat");
            _dangerousExtensions.Add(".cmd");
            _dangerousExtensions.Add(".com");
            _dangerousExtensions.Add(".scr");
            _dangerousExtensions.Add(".pif");
            _dangerousExtensions.Add(".vbs");
            _dangerousExtensions.Add(".vbe");
            _dangerousExtensions.Add(".js");
            _dangerousExtensions.Add(".jse");
            _dangerousExtensions.Add(".wsf");
            _dangerousExtensions.Add(".wsh");
            _dangerousExtensions.Add(".ps1");
            _dangerousExtensions.Add(".psm1");
            _dangerousExtensions.Add(".psd1");
            _dangerousExtensions.Add(".hta");
            _dangerousExtensions.Add(".cpl");
            _dangerousExtensions.Add(".inf");
            _dangerousExtensions.Add(".reg");
            _dangerousExtensions.Add(".dll");
            _dangerousExtensions.Add(".sys");
            _dangerousExtensions.Add(".drv");
            _dangerousExtensions.Add(".iso");
            _dangerousExtensions.Add(".img");
            _dangerousExtensions.Add(".lnk");
            _dangerousExtensions.Add(".url");
        }

        /// <summary>
        /// Sets up regex patterns to detect malicious JavaScript code.
        /// </summary>
        private void InitializeMaliciousJsPatterns()
        {
            // Every pattern runs over the whole script text with IgnoreCase, so letter case does
            // not matter. Compiled makes construction slower in exchange for faster repeated
            // matching. The pattern text itself is what AnalyzeJavaScript records as an indicator.
            _maliciousJsPatterns.Add(new Regex(@"eval\s*\(\s*atob\s*\(", RegexOptions.IgnoreCase | RegexOptions.Compiled));
            _maliciousJsPatterns.Add(new Regex(@"eval\s*\(\s*unescape\s*\(", RegexOptions.IgnoreCase | RegexOptions.Compiled));
            _maliciousJsPatterns.Add(new Regex(@"eval\s*\(\s*String\.fromCharCode", RegexOptions.IgnoreCase | RegexOptions.Compiled));
            _maliciousJsPatterns.Add(new Regex(@"document\.write\s*\(\s*unescape", RegexOptions.IgnoreCase | RegexOptions.Compiled));
            _maliciousJsPatterns.Add(new Regex(@"document\.write\s*\(\s*['""]<iframe", RegexOptions.IgnoreCase | RegexOptions.Compiled));
            _maliciousJsPatterns.Add(new Regex(@"document\.write\s*\(\s*['""]<script", RegexOptions.IgnoreCase | RegexOptions.Compiled));
            _maliciousJsPatterns.Add(new Regex(@"window\[\\?['""]eval\\?['""]\]", RegexOptions.IgnoreCase | RegexOptions.Compiled));
            _maliciousJsPatterns.Add(new Regex(@"new\s+Function\s*\(\s*atob", RegexOptions.IgnoreCase | RegexOptions.Compiled));
            _maliciousJsPatterns.Add(new Regex(@"new\s+Function\s*\(\s*unescape", RegexOptions.IgnoreCase | RegexOptions.Compiled));
            _maliciousJsPatterns.Add(new Regex(@"window\.location\s*=\s*['""](?:https?:)?//[^'""]*['""]", RegexOptions.IgnoreCase | RegexOptions.Compiled));
            _maliciousJsPatterns.Add(new Regex(@"document\.cookie\s*(?:\+|\.match|\.split)", RegexOptions.IgnoreCase | RegexOptions.Compiled));
            // Singleline lets the lazy .*? cross line breaks between the request creation and the
            // send call; the other patterns without it cannot span lines through a dot.
            _maliciousJsPatterns.Add(new Regex(@"XMLHttpRequest\(\).*?\.send\(document\.cookie\)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline));
            _maliciousJsPatterns.Add(new Regex(@"(?:navigator\.sendBeacon|fetch)\s*\([^)]*document\.cookie", RegexOptions.IgnoreCase | RegexOptions.Compiled));
            _maliciousJsPatterns.Add(new Regex(@"(?:fromCharCode|charCodeAt)\s*\(.*?\){5,}", RegexOptions.IgnoreCase | RegexOptions.Compiled));
            _maliciousJsPatterns.Add(new Regex(@"\.replace\s*\(\s*/[^/]+/g?\s*,\s*['""]['""].*?\.replace", RegexOptions.IgnoreCase | RegexOptions.Compiled));
            _maliciousJsPatterns.Add(new Regex(@"(?:crypto|subtle)\.(?:encrypt|decrypt|sign)", RegexOptions.IgnoreCase | RegexOptions.Compiled));
            _maliciousJsPatterns.Add(new Regex(@"(?:localStorage|sessionStorage)\s*\.\s*(?:getItem|setItem).*?(?:token|password|key|secret|auth)", RegexOptions.IgnoreCase | RegexOptions.Compiled));
            _maliciousJsPatterns.Add(new Regex(@"<iframe[^>]+style\s*=\s*['""][^'""]*(?:display\s*:\s*none|visibility\s*:\s*hidden|width\s*:\s*0|height\s*:\s*0)", RegexOptions.IgnoreCase | RegexOptions.Compiled));
            _maliciousJsPatterns.Add(new Regex(@"\.createElement\s*\(\s*['""](?:script|iframe)['""]\s*\)", RegexOptions.IgnoreCase | RegexOptions.Compiled));
            // The alternation splits at the top level, so the left token matches on its own, while
            // the right side needs both words on one line.
            _maliciousJsPatterns.Add(new Regex(@"webkitURL|createObjectURL.*?Blob", RegexOptions.IgnoreCase | RegexOptions.Compiled));
        }

        /// <summary>
        /// Categorizes a URL based on domain and known patterns.
        /// </summary>
        public UrlCategorization CategorizeUrl(string url)
        {
            // The result echoes the input as passed, including null; Domain stays unset on the
            // early return below.
            var result = new UrlCategorization { Url = url };

            // CheckDownload passes its url through unchecked, so a missing URL lands here and
            // counts there as an uncategorized source.
            if (string.IsNullOrEmpty(url))
            {
                result.Category = UrlCategory.Unknown;
                return result;
            }

            // The host comes back lowercase with scheme, userinfo, port, path and trailing dot
            // removed, and it is the only key used by the lists and the table.
            var domain = ExtractDomain(url);
            result.Domain = domain;

            // Check whitelist first
            if (ListContains(_whitelist, domain))
            {
                // A whitelisted host wins even when it is also mapped to Malware, and it skips
                // scoring and blocking rules entirely, so IsBlocked keeps its initial value.
                result.Category = UrlCategory.Safe;
                result.ThreatScore = 0.0;
                result.Reason = "Whitelisted domain";
                return result;
            }

            // Check blacklist
            if (ListContains(_blacklist, domain))
            {
                // Blacklisted hosts are reported as Malware with the maximum score and no
                // heuristic scoring; CheckDownload treats that category as a risky source.
                result.Category = UrlCategory.Malware;
                result.IsBlocked = true;
                result.ThreatScore = 1.0;
                result.Reason = "Blacklisted domain";
                return result;
            }

            // Check exact domain match
            if (_domainCategories.TryGetValue(domain, out var category))
            {
                result.Category = category;
            }
            else
            {
                // Check parent domains
                var parentDomain = GetParentDomain(domain);
                // Walks up one label at a time until a key is found or no parent remains. For
                // a.b.example.org it tries b.example.org, example.org and org, then stops on the
                // empty string. A host with no dot skips the walk and ends as Unknown.
                while (!string.IsNullOrEmpty(parentDomain) && !_domainCategories.TryGetValue(parentDomain, out category))
                    parentDomain = GetParentDomain(parentDomain);
                // A non-empty parentDomain can only mean the loop stopped on a hit, so category
                // holds that hit; an empty one means every level missed.
                if (!string.IsNullOrEmpty(parentDomain))
                {
                    result.Category = category;
                }
                else
                {
                    result.Category = UrlCategory.Unknown;
                }
            }

            // Calculate threat score
            result.ThreatScore = CalculateUrlThreatScore(url, domain, result.Category);

            // Determine if should be blocked
            if (_blockingRules.TryGetValue(result.Category, out var shouldBlock))
            {
                // A category with a rule gets IsBlocked set from it, even to false; a category
                // with no rule keeps IsBlocked as initialized.
                result.IsBlocked = shouldBlock;
            }

            // High threat score always blocks
            if (result.ThreatScore >= 0.8)
            {
                // The score can force a block but never lift one; Malware (base 0.9) and Phishing
                // (0.85) always reach this branch. Reason is set only here, so a result that came
                // through the table and scored under 0.8 carries no reason.
                result.IsBlocked = true;
                result.Reason = "High threat score detected";
            }

            return result;
        }

        /// <summary>
        /// Calculates a threat score for a URL based on various heuristics.
        /// </summary>
        private double CalculateUrlThreatScore(string url, string domain, UrlCategory category)
        {
            double score = 0;

            // Base score from category
            if (category == UrlCategory.Malware)
                score += 0.9;
            if (category == UrlCategory.Phishing)
                score += 0.85;

            // Suspicious patterns
            if (url.Length > 200) score += 0.1;
            // Both length checks can fire, so a URL over 500 characters gets 0.25 in total.
            if (url.Length > 500) score += 0.15;

            // Too many subdomains
            int dotCount = 0;
            // Dots are counted in the host only. More than three dots means at least five labels,
            // as in a.b.c.example.com.
            for (int i = 0; i < domain.Length; i++)
            {
                if (domain[i] == '.') dotCount++;
            }
            if (dotCount > 3) score += 0.15;

            // Characters like dash in domain
            int dashCount = 0;
            for (int i = 0; i < domain.Length; i++)
            {
                if (domain[i] == '-') dashCount++;
            }
            if (dashCount > 2) score += 0.1;

            // IP address instead of domain
            if (System.Text.RegularExpressions.Regex.IsMatch(domain, @"^\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}$"))
                score += 0.3;

            // @ symbol in URL (credential harvesting)
            if (url.Contains("@")) score += 0.25;

            // Numbers in domain that look suspicious
            int digitCount = 0;
            for (int i = 0; i < domain.Length; i++)
            {
                if (char.IsDigit(domain[i])) digitCount++;
            }
            if (digitCount > 4) score += 0.1;

            // Known phishing indicators
            if (url.IndexOf("login", StringComparison.OrdinalIgnoreCase) >= 0 ||
                url.IndexOf("signin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                url.IndexOf("verify", StringComparison.OrdinalIgnoreCase) >= 0 ||
                url.IndexOf("account", StringComparison.OrdinalIgnoreCase) >= 0 ||
                url.IndexOf("secure", StringComparison.OrdinalIgnoreCase) >= 0 ||
                url.IndexOf("update", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Keywords are substring matches anywhere in the URL, path and query included, and
                // count only for Unknown hosts. The bonus is added once however many keywords
                // match, so a mapped host with "login" in its path scores nothing here.
                if (category == UrlCategory.Unknown) score += 0.15;
            }

            return System.Math.Min(score, 1.0);
        }

        /// <summary>
        /// Checks download reputation based on URL and filename.
        /// </summary>
        public DownloadReputation CheckDownload(string url, string fileName)
        {
            var result = new DownloadReputation { Url = url, FileName = fileName };

            // A missing file name returns a fixed medium risk without looking at the URL; 0.5 is
            // not below the 0.4 cutoff, so the download is reported unsafe.
            if (string.IsNullOrEmpty(fileName))
            {
                result.IsSafe = false;
                result.RiskScore = 0.5;
                result.Reason = "Unknown file name";
                return result;
            }

            // The extension keeps its leading dot and is only the last suffix; a name without one
            // yields an empty string, which never matches the set.
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            result.FileExtension = extension;

            // Check dangerous extensions
            if (_dangerousExtensions.Contains(extension))
            {
                // Reason is set here and then overwritten without condition by the
                // suspicious-character check; the double-extension and source-site checks fill it
                // only while it is still empty.
                result.RiskScore += 0.5;
                result.Reason = "Potentially dangerous file type: " + extension;
            }

            // Suspicious characters in file name
            if (fileName.Contains("..") || fileName.IndexOfAny(new[] { ':', '<', '>', '|', '?', '*' }) >= 0)
            {
                result.RiskScore += 0.3;
                result.Reason = "Suspicious characters in file name";
            }

            // Check for double extensions (e.g., document.pdf.exe)
            if (System.IO.Path.GetFileNameWithoutExtension(fileName).Contains("."))
            {
                // Any dot left in the base name counts, so archive.tar.gz also scores 0.4 here;
                // with nothing else added, that already fails the strict less-than test at the
                // end.
                result.RiskScore += 0.4;
                if (string.IsNullOrEmpty(result.Reason))
                    result.Reason = "Double file extension detected";
            }

            // Check URL categorization for downloads
            var urlCategorization = CategorizeUrl(url);
            // Only the category from CategorizeUrl is used, not its score or block flag; a
            // blacklisted source comes back as Malware and so adds 0.5 here.
            if (urlCategorization.Category == UrlCategory.Malware ||
                urlCategorization.Category == UrlCategory.Phishing)
            {
                result.RiskScore += 0.5;
                if (string.IsNullOrEmpty(result.Reason))
                    result.Reason = "Download from " + urlCategorization.Category.ToString() + " site";
            }

            // Dangerous file types from uncategorized sites
            if (urlCategorization.Category == UrlCategory.Unknown &&
                _dangerousExtensions.Contains(extension))
            {
                // For invoice.pdf.exe from an unmapped host the score is 0.5 for .exe, 0.4 for the
                // double extension and 0.2 here, 1.1 in total, which the cap below trims to 1.0.
                result.RiskScore += 0.2;
            }

            result.RiskScore = System.Math.Min(result.RiskScore, 1.0);
            // Safe means strictly below 0.4, so one dangerous extension (0.5) or one double
            // extension (0.4) is enough to mark a file unsafe.
            result.IsSafe = result.RiskScore < 0.4;

            return result;
        }

        /// <summary>
        /// Analyzes JavaScript code for malicious behavior.
        /// </summary>
        public JavaScriptAnalysisResult AnalyzeJavaScript(string jsCode)
        {
            // ThreatScore adds up across every heuristic below; null or empty input returns the
            // result as constructed.
            var result = new JavaScriptAnalysisResult();

            if (string.IsNullOrEmpty(jsCode))
                return result;

            // Check for malicious patterns
            for (int i = 0; i < _maliciousJsPatterns.Count; i++)
            {
                // A matching pattern adds 0.15 once and records its pattern text. Three matches
                // give 0.45, enough for the 0.4 malicious cutoff, while two give only 0.30.
                if (_maliciousJsPatterns[i].IsMatch(jsCode))
                {
                    result.Indicators.Add(_maliciousJsPatterns[i].ToString());
                    result.ThreatScore += 0.15;
                }
            }

            // Check for excessive eval usage
            int evalCount = CountOccurrences(jsCode, "eval(");
            // Only the exact text "eval(" is counted, ordinally and with case, so "eval (" or
            // "EVAL(" is missed; four or more hits add 0.2.
            if (evalCount > 3)
            {
                result.ThreatScore += 0.2;
                result.Indicators.Add("Excessive eval() usage (" + evalCount + " occurrences)");
            }

            // Check for heavy encoding/obfuscation
            int hexCount = CountOccurrences(jsCode, "\\x");
            // Counts literal backslash-x escape sequences in the source text, not decoded
            // characters; more than 20 add 0.2.
            if (hexCount > 20)
            {
                result.ThreatScore += 0.2;
                result.Indicators.Add("Heavy hex encoding detected");
            }

            int unicodeCount = CountOccurrences(jsCode, "\\u");
            // Same literal counting for backslash-u escapes, with a higher bar of more than 30 and
            // a smaller weight of 0.15.
            if (unicodeCount > 30)
            {
                result.ThreatScore += 0.15;
                result.Indicators.Add("Excessive unicode escapes detected");
            }

            // Check for obfuscation indicators
            if (jsCode.Length > 10000)
            {
                // Control characters below 32 other than newline, carriage return and tab are
                // counted only for scripts over 10,000 characters. More than 1 percent is needed,
                // for example more than 120 such characters in a 12,000-character script.
                int nonPrintable = 0;
                for (int i = 0; i < jsCode.Length; i++)
                {
                    if (jsCode[i] < 32 && jsCode[i] != '\n' && jsCode[i] != '\r' && jsCode[i] != '\t')
                        nonPrintable++;
                }
                if (nonPrintable > jsCode.Length * 0.01)
                {
                    result.ThreatScore += 0.15;
                    result.Indicators.Add("High ratio of non-printable characters");
                }
            }

            result.ThreatScore = System.Math.Min(result.ThreatScore, 1.0);
            // One pattern hit plus excessive eval gives 0.35 and is not malicious; adding heavy
            // hex escapes raises it to 0.55, which is.
            result.IsMalicious = result.ThreatScore >= 0.4;

            return result;
        }

        /// <summary>
        /// Checks list membership under the lock.
        /// </summary>
        private bool ListContains(HashSet<string> set, string domain)
        {
            // Membership checks take the same lock as the Add and Remove methods, so a lookup
            // never runs while a set is being changed.
            lock (_lock)
            {
                return set.Contains(domain);
            }
        }

        /// <summary>
        /// Counts occurrences of a substring in text.
        /// </summary>
        private int CountOccurrences(string text, string pattern)
        {
            // Counts non-overlapping, ordinal, case-sensitive matches by resuming right after each
            // hit, so "aaaa" with "aa" counts 2, not 3. The pattern must be non-empty, because a
            // zero-length match would not move the index forward.
            int count = 0;
            int index = 0;
            while ((index = text.IndexOf(pattern, index, StringComparison.Ordinal)) >= 0)
            {
                count++;
                index += pattern.Length;
            }
            return count;
        }

        /// <summary>
        /// Adds a domain to the whitelist.
        /// </summary>
        public void AddToWhitelist(string domain)
        {
            // Adding and removing happen in one locked step, so no reader sees the host in both
            // sets. The entry is later compared with the exact extracted host, so subdomains need
            // entries of their own.
            lock (_lock)
            {
                _whitelist.Add(domain);
                _blacklist.Remove(domain);
            }
        }

        /// <summary>
        /// Removes a domain from the whitelist.
        /// </summary>
        public void RemoveFromWhitelist(string domain)
        {
            lock (_lock)
            {
                // Removing a host only drops the override; the host falls back to the built-in
                // table and heuristics and is not moved to the blacklist.
                _whitelist.Remove(domain);
            }
        }

        /// <summary>
        /// Adds a domain to the blacklist.
        /// </summary>
        public void AddToBlacklist(string domain)
        {
            lock (_lock)
            {
                // Mirrors AddToWhitelist: taking the host out of the whitelist is required,
                // because the whitelist is checked first and would otherwise still win.
                _blacklist.Add(domain);
                _whitelist.Remove(domain);
            }
        }

        /// <summary>
        /// Removes a domain from the blacklist.
        /// </summary>
        public void RemoveFromBlacklist(string domain)
        {
            lock (_lock)
            {
                _blacklist.Remove(domain);
            }
        }

        /// <summary>
        /// Configures blocking for a URL category.
        /// </summary>
        public void SetCategoryBlocking(UrlCategory category, bool blocked)
        {
            lock (_lock)
            {
                // Adds or replaces the rule for any category, including ones with no default
                // entry. A score of 0.8 or more still blocks even when the rule is false.
                _blockingRules[category] = blocked;
            }
        }

        /// <summary>
        /// Gets whether a URL category is blocked.
        /// </summary>
        public bool IsCategoryBlocked(UrlCategory category)
        {
            // Categories with no entry, such as Social before any SetCategoryBlocking call, read
            // as not blocked.
            if (_blockingRules.TryGetValue(category, out var blocked))
            {
                return blocked;
            }
            return false;
        }

        /// <summary>
        /// Gets the whitelist.
        /// </summary>
        public List<string> GetWhitelist()
        {
            lock (_lock)
            {
                // Returns a copy taken under the lock, so later changes to the engine do not show
                // in it and edits to the returned list do not reach the engine.
                return new List<string>(_whitelist);
            }
        }

        /// <summary>
        /// Gets the blacklist.
        /// </summary>
        public List<string> GetBlacklist()
        {
            lock (_lock)
            {
                return new List<string>(_blacklist);
            }
        }

        /// <summary>
        /// Extracts domain from URL.
        /// </summary>
        private string ExtractDomain(string url)
        {
            if (string.IsNullOrEmpty(url))
                return string.Empty;

            string url_working = url;

            // Remove protocol
            int protocolIdx = url_working.IndexOf("://", StringComparison.Ordinal);
            if (protocolIdx >= 0)
                url_working = url_working.Substring(protocolIdx + 3);

            // Remove path
            int pathIdx = url_working.IndexOfAny(new[] { '/', '?', '#' });
            // Cutting at the path first keeps an @ or colon in the path or query from being read
            // as userinfo or a port.
            if (pathIdx >= 0)
                url_working = url_working.Substring(0, pathIdx);

            // Remove userinfo (@)
            int atIdx = url_working.IndexOf('@');
            if (atIdx >= 0)
                url_working = url_working.Substring(atIdx + 1);

            // Remove port
            int portIdx = url_working.IndexOf(':');
            if (portIdx >= 0)
                url_working = url_working.Substring(0, portIdx);

            // Trimming dots removes the trailing dot of a fully qualified name, so example.com.
            // and example.com hit the same keys.
            return url_working.ToLowerInvariant().Trim('.');
        }

        /// <summary>
        /// Gets parent domain (e.g., "example.com" from "sub.example.com").
        /// </summary>
        private string GetParentDomain(string domain)
        {
            if (string.IsNullOrEmpty(domain))
                return string.Empty;

            // Drops the first label: sub.example.com gives example.com, and example.com gives com.
            // A name with no dot, like com, or one whose only dot is last returns the empty string
            // that ends the parent walk in CategorizeUrl.
            int firstDotIdx = domain.IndexOf('.');
            if (firstDotIdx < 0 || firstDotIdx == domain.Length - 1)
                return string.Empty;

            return domain.Substring(firstDotIdx + 1);
        }
    }
}
