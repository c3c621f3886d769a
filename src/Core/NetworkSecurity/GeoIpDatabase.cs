/*
 * Maps dotted IPv4 strings to a country, city and coordinates by searching an in-memory table of
 * numeric address ranges. It also keeps a per-country block list, a suspicious-country list and
 * per-country lookup counters. The constructor fills the table from hard-coded entries and sorts
 * it once by start address; AddRange inserts later entries and sorts again. Lookup converts the
 * string with IpToUint, binary-searches the sorted table, records the hit in the stats map and
 * returns a new GeoIpEntry. IsBlocked and IsSuspicious both call Lookup, so each call to them also
 * counts as a lookup. The lock object guards the range list, the block list and the stats map,
 * while the suspicious set and the total counter are read and written without taking it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quarivio.Core.NetworkSecurity
{
    /// <summary>
    /// GeoIP Database - Country-based IP lookup and management.
    /// Built-in database of major country IP ranges.
    /// Supports blocking by country and detecting suspicious geographies.
    /// </summary>
    public class GeoIpDatabase
    {
        /// <summary>
        /// Kept in ascending StartNum order after Initialize and after every AddRange, because
        /// BinarySearchRange only works on that order.
        /// </summary>
        private readonly List<GeoIpRange> _ranges;
        /// <summary>
        /// Uses a case-insensitive comparer, and BlockCountry also upper-cases its input, so "us"
        /// and "US" end up as one entry.
        /// </summary>
        private readonly HashSet<string> _blockedCountries;
        /// <summary>
        /// Seeded by LoadSuspiciousCountries during construction; unlike the blocked set, Reset
        /// does not clear it.
        /// </summary>
        private readonly HashSet<string> _suspiciousCountries;
        /// <summary>
        /// Keyed by country code and filled lazily: an entry appears only after the first
        /// successful Lookup into that country, so a country that has never been matched has no
        /// entry and GetCountryStats returns null for it.
        /// </summary>
        private readonly Dictionary<string, CountryStats> _countryStats;
        /// <summary>
        /// Set at the end of Initialize, which the constructor always runs, so every constructed
        /// instance reports true.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Counts every Lookup call with a non-empty string, including strings that fail to parse
        /// or match no range, because the increment happens before those checks.
        /// </summary>
        private long _totalLookups;

        public long TotalLookups => _totalLookups;
        public int RangeCount => _ranges.Count;
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Guards _ranges, _blockedCountries and _countryStats; the suspicious set and
        /// _totalLookups are not accessed under it.
        /// </summary>
        private readonly object _lock = new object();

        public GeoIpDatabase()
        {
            _ranges = new List<GeoIpRange>();
            _blockedCountries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _suspiciousCountries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _countryStats = new Dictionary<string, CountryStats>(StringComparer.OrdinalIgnoreCase);

            // Runs inside the constructor, so the table is loaded and sorted before any caller can
            // reach the instance.
            Initialize();
        }

        private void Initialize()
        {
            LoadBuiltInRanges();
            // AddEntry appends without sorting, so this single sort after loading sets up the
            // ascending StartNum order that BinarySearchRange needs. List.Sort is not stable, so
            // ranges with equal StartNum may end up in any order.
            _ranges.Sort((a, b) => a.StartNum.CompareTo(b.StartNum));
            LoadSuspiciousCountries();
            // Set only after loading and sorting have finished, so the flag is true only once the
            // table is searchable.
            _isInitialized = true;
        }

        private void LoadSuspiciousCountries()
        {
            // Countries commonly associated with malicious traffic
            string[] suspicious = { "KP", "IR", "SY", "CU", "SD", "RU", "CN", "BY", "VE", "MM" };
            // A repeated code would be harmless, since HashSet.Add ignores a value that is already
            // present.
            foreach (var c in suspicious)
            {
                _suspiciousCountries.Add(c);
            }
        }

        /// <summary>
        /// Lookup IP country information
        /// </summary>
        public GeoIpEntry Lookup(string ip)
        {
            // Null or empty input returns null before the counter is touched.
            if (string.IsNullOrEmpty(ip)) return null;

            // Incremented before parsing and searching, so failed lookups count toward
            // TotalLookups as well.
            _totalLookups++;

            uint ipNum = IpToUint(ip);
            if (ipNum == 0) return null;

            // Declared outside the lock so that the values read inside it can be used to build the
            // result after the lock is released.
            GeoIpRange range;
            bool isBlocked;
            // The range list, the blocked set and _countryStats are read here under _lock.
            lock (_lock)
            {
                // The search and the block check happen in the same lock hold, so the IsBlocked
                // flag in the result matches the block set at the moment the range was found.
                range = BinarySearchRange(ipNum);
                if (range == null) return null;
                isBlocked = _blockedCountries.Contains(range.CountryCode);

                // The first hit for a country creates its stats record, copying the code and name
                // from the matched range. The case-insensitive key means ranges whose codes differ
                // only in case share one record.
                if (!_countryStats.ContainsKey(range.CountryCode))
                {
                    _countryStats[range.CountryCode] = new CountryStats
                    {
                        CountryCode = range.CountryCode,
                        CountryName = range.CountryName
                    };
                }
                // Counters change only after a range was found, so the stats reflect matched
                // addresses only. LastLookup is stored in UTC.
                _countryStats[range.CountryCode].LookupCount++;
                _countryStats[range.CountryCode].LastLookup = DateTime.UtcNow;
            }

            return new GeoIpEntry
            {
                StartIp = UintToIp(range.StartNum),
                EndIp = UintToIp(range.EndNum),
                CountryCode = range.CountryCode,
                CountryName = range.CountryName,
                City = range.City,
                StartIpNum = range.StartNum,
                EndIpNum = range.EndNum,
                Latitude = range.Latitude,
                Longitude = range.Longitude,
                IsBlocked = isBlocked
            };
        }

        /// <summary>
        /// Check if IP is from a blocked country
        /// </summary>
        public bool IsBlocked(string ip)
        {
            // Goes through Lookup, so it increments TotalLookups and the matched country's stats
            // just as a direct lookup would. Addresses that fail to parse or fall in no range
            // count as not blocked.
            var entry = Lookup(ip);
            if (entry == null) return false;
            // Reads the block set again instead of using entry.IsBlocked. A BlockCountry or
            // UnblockCountry call made between the two reads decides the answer.
            lock (_lock)
            {
                return _blockedCountries.Contains(entry.CountryCode);
            }
        }

        /// <summary>
        /// Check if IP is from a suspicious country
        /// </summary>
        public bool IsSuspicious(string ip)
        {
            // Also goes through Lookup, so it counts toward TotalLookups and the country stats. A
            // null entry means not suspicious.
            var entry = Lookup(ip);
            if (entry == null) return false;
            // Checked without taking _lock.
            return _suspiciousCountries.Contains(entry.CountryCode);
        }

        /// <summary>
        /// Block a country by its ISO 3166-1 alpha-2 code
        /// </summary>
        public void BlockCountry(string countryCode)
        {
            // A null or empty code is ignored without error.
            if (!string.IsNullOrEmpty(countryCode))
            {
                lock (_lock)
                {
                    // Stored upper-cased. The code is not checked against the range table, so a
                    // code that no range uses can be blocked but will never match an address.
                    _blockedCountries.Add(countryCode.ToUpperInvariant());
                }
            }
        }

        /// <summary>
        /// Unblock a country
        /// </summary>
        public void UnblockCountry(string countryCode)
        {
            if (!string.IsNullOrEmpty(countryCode))
            {
                lock (_lock)
                {
                    // Removing a code that is not present does nothing.
                    _blockedCountries.Remove(countryCode.ToUpperInvariant());
                }
            }
        }

        /// <summary>
        /// Add a country to the suspicious list
        /// </summary>
        public void AddSuspiciousCountry(string countryCode)
        {
            // A null or empty code is ignored, as in BlockCountry.
            if (!string.IsNullOrEmpty(countryCode))
            {
                // Normalized the same way as BlockCountry, but this set is modified without taking
                // _lock.
                _suspiciousCountries.Add(countryCode.ToUpperInvariant());
            }
        }

        /// <summary>
        /// Remove a country from the suspicious list
        /// </summary>
        public void RemoveSuspiciousCountry(string countryCode)
        {
            if (!string.IsNullOrEmpty(countryCode))
            {
                // Removing a code that is not in the set does nothing. Codes from the built-in
                // seed list can be removed this way.
                _suspiciousCountries.Remove(countryCode.ToUpperInvariant());
            }
        }

        /// <summary>
        /// Get list of blocked countries
        /// </summary>
        public List<string> GetBlockedCountries()
        {
            lock (_lock)
            {
                // ToList makes a snapshot, so later changes to the block set do not show up in the
                // returned list. The order is the set's enumeration order, not sorted.
                return _blockedCountries.ToList();
            }
        }

        /// <summary>
        /// Get list of suspicious countries
        /// </summary>
        public List<string> GetSuspiciousCountries()
        {
            // Also a snapshot list, but taken without the lock.
            return _suspiciousCountries.ToList();
        }

        /// <summary>
        /// Get lookup statistics for a specific country
        /// </summary>
        public CountryStats GetCountryStats(string countryCode)
        {
            lock (_lock)
            {
                // There is no null check, so a null countryCode makes Dictionary.TryGetValue throw
                // ArgumentNullException. The record returned is the same instance that later
                // Lookup calls keep updating.
                if (_countryStats.TryGetValue(countryCode, out var stats))
                    return stats;
                return null;
            }
        }

        /// <summary>
        /// Get all country lookup statistics sorted by lookup count
        /// </summary>
        public List<CountryStats> GetAllCountryStats()
        {
            lock (_lock)
            {
                // Sorted by LookupCount, highest first. OrderByDescending is stable, so ties keep
                // the dictionary's enumeration order. The list itself is new, but its elements are
                // the live records.
                return _countryStats.Values.OrderByDescending(s => s.LookupCount).ToList();
            }
        }

        /// <summary>
        /// Convert IP string to uint
        /// </summary>
        public static uint IpToUint(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return 0;

            string[] parts = ip.Split('.');
            // Only dotted-quad IPv4 passes this check. An IPv6 string such as "::1" splits into
            // one part and returns 0, and so does "1.2.3.4.5", which has five parts.
            if (parts.Length != 4) return 0;

            uint result = 0;
            for (int i = 0; i < 4; i++)
            {
                // byte.TryParse rejects non-numeric text and values above 255, which keeps each
                // octet within 0–255.
                if (!byte.TryParse(parts[i], out byte octet)) return 0;
                result = (result << 8) | octet;
            }
            return result;
        }

        /// <summary>
        /// Convert uint to IP string
        /// </summary>
        public static string UintToIp(uint ip)
        {
            return $"{(ip >> 24) & 0xFF}.{(ip >> 16) & 0xFF}.{(ip >> 8) & 0xFF}.{ip & 0xFF}";
        }

        /// <summary>
        /// Binary search for matching IP range
        /// </summary>
        private GeoIpRange BinarySearchRange(uint ipNum)
        {
            // Searches the inclusive index window low..high. With an empty list, high is -1, the
            // loop is skipped and the result is null.
            int low = 0;
            int high = _ranges.Count - 1;

            // For a correct result, the list must be sorted by StartNum and its ranges must not
            // overlap; then at most one range can contain ipNum, and halving the window can't skip
            // it.
            while (low <= high)
            {
                // Written as low + (high - low) / 2 so the sum of two large indexes cannot
                // overflow int.
                int mid = low + (high - low) / 2;
                var range = _ranges[mid];

                // An address below the range start sends the search left, and one above the
                // inclusive end sends it right. Anything else lies within StartNum..EndNum
                // inclusive.
                if (ipNum < range.StartNum)
                {
                    high = mid - 1;
                }
                else if (ipNum > range.EndNum)
                {
                    low = mid + 1;
                }
                else
                {
                    return range;
                }
            }
            // Reached when the address falls in a gap between ranges, below the first start or
            // above the last end.
            return null;
        }

        /// <summary>
        /// Add IP range to the database (maintains sorted order)
        /// </summary>
        public void AddRange(uint startIp, uint endIp, string countryCode, string countryName, string city, double latitude, double longitude)
        {
            // Arguments are stored exactly as given. The country code is not upper-cased here,
            // which the case-insensitive sets and stats map tolerate.
            var range = new GeoIpRange
            {
                StartNum = startIp,
                EndNum = endIp,
                CountryCode = countryCode,
                CountryName = countryName,
                City = city,
                Latitude = latitude,
                Longitude = longitude
            };

            lock (_lock)
            {
                _ranges.Add(range);
                // Re-sorts the whole list on every call, so adding n ranges one at a time costs O(n²
                // log n). The list is changed under _lock, and nothing checks for overlap with
                // existing ranges or that startIp <= endIp.
                _ranges.Sort((a, b) => a.StartNum.CompareTo(b.StartNum));
            }
        }

        /// <summary>
        /// Load built-in IP range database
        /// Covers major countries with representative IP ranges
        /// </summary>
        private void LoadBuiltInRanges()
        {
            // United States
            AddEntry(16777216, 33554431, "US", "United States", "Washington DC", 38.9, -77.0);
            AddEntry(33554432, 50331647, "US", "United States", "New York", 40.7, -74.0);
            AddEntry(50331648, 67108863, "US", "United States", "Boston", 42.4, -71.1);
            AddEntry(67108864, 75497471, "US", "United States", "Chicago", 41.9, -87.6);
            AddEntry(75497472, 83886079, "CA", "Canada", "Toronto", 43.7, -79.4);
            AddEntry(83886080, 100663295, "US", "United States", "San Jose", 37.3, -121.9);
            AddEntry(100663296, 117440511, "US", "United States", "Dallas", 32.8, -96.8);
            AddEntry(117440512, 134217727, "US", "United States", "Atlanta", 33.7, -84.4);
            AddEntry(134217728, 150994943, "GB", "United Kingdom", "London", 51.5, -0.1);
            AddEntry(150994944, 167772159, "US", "United States", "Seattle", 47.6, -122.3);
            AddEntry(167772160, 184549375, "US", "United States", "Private", 0.0, 0.0);
            AddEntry(184549376, 201326591, "US", "United States", "Denver", 39.7, -105.0);
            AddEntry(201326592, 218103807, "US", "United States", "San Francisco", 37.8, -122.4);
            AddEntry(218103808, 234881023, "US", "United States", "Los Angeles", 34.1, -118.2);
            AddEntry(234881024, 251658239, "US", "United States", "Miami", 25.8, -80.2);
            AddEntry(251658240, 268435455, "US", "United States", "Phoenix", 33.4, -112.1);
            AddEntry(268435456, 285212671, "US", "United States", "Houston", 29.8, -95.4);
            AddEntry(285212672, 293601279, "JP", "Japan", "Tokyo", 35.7, 139.7);
            AddEntry(293601280, 301989887, "JP", "Japan", "Osaka", 34.7, 135.5);
            AddEntry(301989888, 318767103, "US", "United States", "Portland", 45.5, -122.7);
            AddEntry(318767104, 335544319, "US", "United States", "Columbus", 40.0, -83.0);
            AddEntry(335544320, 352321535, "US", "United States", "Philadelphia", 40.0, -75.2);
            AddEntry(352321536, 369098751, "US", "United States", "Minneapolis", 44.9, -93.3);
            AddEntry(369098752, 385875967, "JP", "Japan", "Nagoya", 35.2, 137.0);
            AddEntry(385875968, 402653183, "US", "United States", "Austin", 30.3, -97.7);
            AddEntry(402653184, 419430399, "US", "United States", "Detroit", 42.3, -83.0);
            AddEntry(419430400, 436207615, "US", "United States", "Baltimore", 39.3, -76.6);
            AddEntry(436207616, 452984831, "CA", "Canada", "Montreal", 45.5, -73.6);
            AddEntry(452984832, 469762047, "CA", "Canada", "Vancouver", 49.3, -123.1);
            AddEntry(469762048, 486539263, "AU", "Australia", "Sydney", -33.9, 151.2);
            AddEntry(486539264, 503316479, "AU", "Australia", "Melbourne", -37.8, 145.0);
            AddEntry(503316480, 520093695, "JP", "Japan", "Sapporo", 43.1, 141.3);
            AddEntry(520093696, 536870911, "US", "United States", "Charlotte", 35.2, -80.8);

            // Europe
            AddEntry(536870912, 553648127, "NL", "Netherlands", "Amsterdam", 52.4, 4.9);
            AddEntry(553648128, 570425343, "DE", "Germany", "Frankfurt", 50.1, 8.7);
            AddEntry(570425344, 587202559, "FR", "France", "Paris", 48.9, 2.3);
            AddEntry(587202560, 603979775, "GB", "United Kingdom", "Manchester", 53.5, -2.2);
            AddEntry(603979776, 620756991, "SE", "Sweden", "Stockholm", 59.3, 18.1);
            AddEntry(620756992, 629145599, "CH", "Switzerland", "Zurich", 47.4, 8.5);
            AddEntry(629145600, 637534207, "AT", "Austria", "Vienna", 48.2, 16.4);
            AddEntry(637534208, 654311423, "IT", "Italy", "Rome", 41.9, 12.5);
            AddEntry(654311424, 671088639, "ES", "Spain", "Madrid", 40.4, -3.7);
            AddEntry(671088640, 687865855, "GB", "United Kingdom", "Birmingham", 52.5, -1.9);
            AddEntry(687865856, 704643071, "DE", "Germany", "Berlin", 52.5, 13.4);
            AddEntry(704643072, 721420287, "FR", "France", "Lyon", 45.8, 4.8);
            AddEntry(721420288, 738197503, "NL", "Netherlands", "Rotterdam", 51.9, 4.5);
            AddEntry(738197504, 754974719, "DK", "Denmark", "Copenhagen", 55.7, 12.6);
            AddEntry(754974720, 771751935, "NO", "Norway", "Oslo", 59.9, 10.8);
            AddEntry(771751936, 788529151, "FI", "Finland", "Helsinki", 60.2, 24.9);
            AddEntry(788529152, 805306367, "PL", "Poland", "Warsaw", 52.2, 21.0);
            AddEntry(805306368, 822083583, "DE", "Germany", "Munich", 48.1, 11.6);
            AddEntry(822083584, 838860799, "DE", "Germany", "Hamburg", 53.6, 10.0);
            AddEntry(838860800, 855638015, "FR", "France", "Marseille", 43.3, 5.4);
            AddEntry(855638016, 872415231, "ES", "Spain", "Barcelona", 41.4, 2.2);
            AddEntry(872415232, 889192447, "IT", "Italy", "Milan", 45.5, 9.2);
            AddEntry(889192448, 905969663, "PT", "Portugal", "Lisbon", 38.7, -9.1);
            AddEntry(905969664, 922746879, "BE", "Belgium", "Brussels", 50.9, 4.4);
            AddEntry(922746880, 939524095, "IE", "Ireland", "Dublin", 53.3, -6.3);
            AddEntry(939524096, 956301311, "CZ", "Czech Republic", "Prague", 50.1, 14.4);
            AddEntry(956301312, 973078527, "IT", "Italy", "Naples", 40.9, 14.3);
            AddEntry(973078528, 989855743, "GR", "Greece", "Athens", 37.9, 23.7);
            AddEntry(989855744, 1006632959, "HU", "Hungary", "Budapest", 47.5, 19.1);
            AddEntry(1006632960, 1023410175, "RO", "Romania", "Bucharest", 44.4, 26.1);
            AddEntry(1023410176, 1040187391, "BG", "Bulgaria", "Sofia", 42.7, 23.3);
            AddEntry(1040187392, 1056964607, "HR", "Croatia", "Zagreb", 45.8, 16.0);
            AddEntry(1056964608, 1073741823, "SK", "Slovakia", "Bratislava", 48.1, 17.1);
            AddEntry(1073741824, 1082130431, "RU", "Russia", "Moscow", 55.8, 37.6);
            AddEntry(1082130432, 1090519039, "RU", "Russia", "St Petersburg", 59.9, 30.3);
            AddEntry(1090519040, 1098907647, "RU", "Russia", "Novosibirsk", 55.0, 82.9);
            AddEntry(1098907648, 1107296255, "RU", "Russia", "Yekaterinburg", 56.8, 60.6);
            AddEntry(1107296256, 1124073471, "UA", "Ukraine", "Kyiv", 50.4, 30.5);

            // China
            AddEntry(1124073472, 1140850687, "CN", "China", "Beijing", 39.9, 116.4);
            AddEntry(1140850688, 1157627903, "CN", "China", "Shanghai", 31.2, 121.5);
            AddEntry(1157627904, 1174405119, "CN", "China", "Guangzhou", 23.1, 113.3);
            AddEntry(1174405120, 1191182335, "CN", "China", "Shenzhen", 22.5, 114.1);
            AddEntry(1191182336, 1207959551, "CN", "China", "Chengdu", 30.6, 104.1);
            AddEntry(1207959552, 1224736767, "CN", "China", "Hangzhou", 30.3, 120.2);
            AddEntry(1224736768, 1241513983, "CN", "China", "Wuhan", 30.6, 114.3);
            AddEntry(1241513984, 1258291199, "CN", "China", "Nanjing", 32.1, 118.8);
            AddEntry(1258291200, 1275068415, "CN", "China", "Chongqing", 29.6, 106.5);
            AddEntry(1275068416, 1291845631, "CN", "China", "Tianjin", 39.1, 117.2);
            AddEntry(1291845632, 1308622847, "CN", "China", "Xian", 34.3, 108.9);
            AddEntry(1308622848, 1325400063, "CN", "China", "Harbin", 45.8, 126.6);

            // South Korea
            AddEntry(1325400064, 1342177279, "KR", "South Korea", "Seoul", 37.6, 127.0);
            AddEntry(1342177280, 1358954495, "KR", "South Korea", "Busan", 35.2, 129.1);
            AddEntry(1358954496, 1375731711, "KR", "South Korea", "Incheon", 37.5, 126.7);

            // Taiwan
            AddEntry(1375731712, 1392508927, "TW", "Taiwan", "Taipei", 25.0, 121.5);

            // Hong Kong
            AddEntry(1392508928, 1409286143, "HK", "Hong Kong", "Hong Kong", 22.3, 114.2);

            // Singapore
            AddEntry(1409286144, 1426063359, "SG", "Singapore", "Singapore", 1.3, 103.8);

            // India
            AddEntry(1426063360, 1442840575, "IN", "India", "Mumbai", 19.1, 72.9);
            AddEntry(1442840576, 1459617791, "IN", "India", "Delhi", 28.7, 77.2);
            AddEntry(1459617792, 1476395007, "IN", "India", "Bangalore", 13.0, 77.6);
            AddEntry(1476395008, 1493172223, "IN", "India", "Hyderabad", 17.4, 78.5);
            AddEntry(1493172224, 1509949439, "IN", "India", "Chennai", 13.1, 80.3);
            AddEntry(1509949440, 1526726655, "IN", "India", "Kolkata", 22.6, 88.4);
            AddEntry(1526726656, 1543503871, "IN", "India", "Pune", 18.5, 73.9);
            AddEntry(1543503872, 1560281087, "IN", "India", "Ahmedabad", 23.0, 72.6);

            // Pakistan & Bangladesh
            AddEntry(1560281088, 1577058303, "PK", "Pakistan", "Karachi", 24.9, 67.1);
            AddEntry(1577058304, 1593835519, "PK", "Pakistan", "Lahore", 31.6, 74.4);
            AddEntry(1593835520, 1610612735, "BD", "Bangladesh", "Dhaka", 23.8, 90.4);

            // Southeast Asia
            AddEntry(1610612736, 1627389951, "ID", "Indonesia", "Jakarta", -6.2, 106.8);
            AddEntry(1627389952, 1644167167, "ID", "Indonesia", "Surabaya", -7.3, 112.7);
            AddEntry(1644167168, 1660944383, "MY", "Malaysia", "Kuala Lumpur", 3.1, 101.7);
            AddEntry(1660944384, 1677721599, "TH", "Thailand", "Bangkok", 13.8, 100.5);
            AddEntry(1677721600, 1694498815, "VN", "Vietnam", "Ho Chi Minh City", 10.8, 106.6);
            AddEntry(1694498816, 1711276031, "VN", "Vietnam", "Hanoi", 21.0, 105.9);
            AddEntry(1711276032, 1728053247, "PH", "Philippines", "Manila", 14.6, 121.0);
            AddEntry(1728053248, 1744830463, "MM", "Myanmar", "Yangon", 16.9, 96.2);
            AddEntry(1744830464, 1761607679, "KH", "Cambodia", "Phnom Penh", 11.6, 104.9);
            AddEntry(1761607680, 1778384895, "NP", "Nepal", "Kathmandu", 27.7, 85.3);
            AddEntry(1778384896, 1795162111, "LK", "Sri Lanka", "Colombo", 6.9, 79.9);
            AddEntry(1795162112, 1811939327, "JP", "Japan", "Fukuoka", 33.6, 130.4);
            AddEntry(1811939328, 1828716543, "JP", "Japan", "Yokohama", 35.4, 139.6);
            AddEntry(1828716544, 1845493759, "JP", "Japan", "Kobe", 34.7, 135.2);
            AddEntry(1845493760, 1862270975, "JP", "Japan", "Kyoto", 35.0, 135.8);
            AddEntry(1862270976, 1879048191, "JP", "Japan", "Sendai", 38.3, 140.9);

            // South America
            AddEntry(1879048192, 1895825407, "BR", "Brazil", "Sao Paulo", -23.5, -46.6);
            AddEntry(1895825408, 1912602623, "BR", "Brazil", "Rio de Janeiro", -22.9, -43.2);
            AddEntry(1912602624, 1929379839, "BR", "Brazil", "Brasilia", -15.8, -47.9);
            AddEntry(1929379840, 1946157055, "BR", "Brazil", "Salvador", -12.9, -38.5);
            AddEntry(1946157056, 1962934271, "BR", "Brazil", "Fortaleza", -3.7, -38.5);
            AddEntry(1962934272, 1979711487, "BR", "Brazil", "Belo Horizonte", -19.9, -44.0);
            AddEntry(1979711488, 1996488703, "AR", "Argentina", "Buenos Aires", -34.6, -58.4);
            AddEntry(1996488704, 2013265919, "AR", "Argentina", "Cordoba", -31.4, -64.2);
            AddEntry(2013265920, 2030043135, "CL", "Chile", "Santiago", -33.4, -70.7);
            AddEntry(2030043136, 2046820351, "CO", "Colombia", "Bogota", 4.6, -74.1);
            AddEntry(2046820352, 2063597567, "CO", "Colombia", "Medellin", 6.2, -75.6);
            AddEntry(2063597568, 2080374783, "PE", "Peru", "Lima", -12.0, -77.0);
            AddEntry(2080374784, 2097151999, "VE", "Venezuela", "Caracas", 10.5, -66.9);
            AddEntry(2097152000, 2113929215, "EC", "Ecuador", "Quito", -0.2, -78.5);
            AddEntry(2113929216, 2130706431, "UY", "Uruguay", "Montevideo", -34.9, -56.2);
            // This range ends at 2147483647 and the next begins at 2147483648. That is the upper
            // half of the unsigned range, which is why the bounds and the comparisons in
            // BinarySearchRange use uint rather than int.
            AddEntry(2130706432, 2147483647, "US", "United States", "Loopback", 0.0, 0.0);

            // Central America & Caribbean
            AddEntry(2147483648, 2164260863, "MX", "Mexico", "Mexico City", 19.4, -99.1);
            AddEntry(2164260864, 2181038079, "MX", "Mexico", "Guadalajara", 20.7, -103.3);
            AddEntry(2181038080, 2197815295, "MX", "Mexico", "Monterrey", 25.7, -100.3);
            AddEntry(2197815296, 2214592511, "GT", "Guatemala", "Guatemala City", 14.6, -90.5);
            AddEntry(2214592512, 2231369727, "CR", "Costa Rica", "San Jose", 9.9, -84.1);
            AddEntry(2231369728, 2248146943, "PA", "Panama", "Panama City", 9.0, -79.5);
            AddEntry(2248146944, 2264924159, "DO", "Dominican Republic", "Santo Domingo", 18.5, -69.9);
            AddEntry(2264924160, 2281701375, "JM", "Jamaica", "Kingston", 18.0, -76.8);
            AddEntry(2281701376, 2298478591, "TT", "Trinidad and Tobago", "Port of Spain", 10.7, -61.5);
            AddEntry(2298478592, 2315255807, "HN", "Honduras", "Tegucigalpa", 14.1, -87.2);
            AddEntry(2315255808, 2332033023, "NI", "Nicaragua", "Managua", 12.1, -86.3);
            AddEntry(2332033024, 2348810239, "SV", "El Salvador", "San Salvador", 13.7, -89.2);
            AddEntry(2348810240, 2365587455, "CU", "Cuba", "Havana", 23.1, -82.4);
            AddEntry(2365587456, 2382364671, "BO", "Bolivia", "La Paz", -16.5, -68.1);
            AddEntry(2382364672, 2399141887, "PY", "Paraguay", "Asuncion", -25.3, -57.6);
            AddEntry(2399141888, 2415919103, "GY", "Guyana", "Georgetown", 6.8, -58.2);

            // Africa
            AddEntry(2415919104, 2432696319, "ZA", "South Africa", "Johannesburg", -26.2, 28.0);
            AddEntry(2432696320, 2449473535, "ZA", "South Africa", "Cape Town", -33.9, 18.4);
            AddEntry(2449473536, 2466250751, "ZA", "South Africa", "Durban", -29.9, 31.0);
            AddEntry(2466250752, 2483027967, "NG", "Nigeria", "Lagos", 6.5, 3.4);
            AddEntry(2483027968, 2499805183, "NG", "Nigeria", "Abuja", 9.1, 7.5);
            AddEntry(2499805184, 2516582399, "KE", "Kenya", "Nairobi", -1.3, 36.8);
            AddEntry(2516582400, 2533359615, "GH", "Ghana", "Accra", 5.6, -0.2);
            AddEntry(2533359616, 2550136831, "EG", "Egypt", "Cairo", 30.0, 31.2);
            AddEntry(2550136832, 2566914047, "EG", "Egypt", "Alexandria", 31.2, 29.9);
            AddEntry(2566914048, 2583691263, "MA", "Morocco", "Casablanca", 33.6, -7.6);
            AddEntry(2583691264, 2600468479, "TN", "Tunisia", "Tunis", 36.8, 10.2);
            AddEntry(2600468480, 2617245695, "DZ", "Algeria", "Algiers", 36.8, 3.1);
            AddEntry(2617245696, 2634022911, "ET", "Ethiopia", "Addis Ababa", 9.0, 38.7);
            AddEntry(2634022912, 2650800127, "TZ", "Tanzania", "Dar es Salaam", -6.8, 39.3);
            AddEntry(2650800128, 2667577343, "UG", "Uganda", "Kampala", 0.3, 32.6);
            AddEntry(2667577344, 2684354559, "SN", "Senegal", "Dakar", 14.7, -17.5);
            AddEntry(2684354560, 2701131775, "CI", "Ivory Coast", "Abidjan", 5.4, -4.0);
            AddEntry(2701131776, 2717908991, "CM", "Cameroon", "Douala", 4.0, 9.7);
            AddEntry(2717908992, 2734686207, "CD", "DR Congo", "Kinshasa", -4.3, 15.3);
            AddEntry(2734686208, 2751463423, "AO", "Angola", "Luanda", -8.8, 13.2);
            AddEntry(2751463424, 2768240639, "MZ", "Mozambique", "Maputo", -25.9, 32.6);
            AddEntry(2768240640, 2785017855, "ZW", "Zimbabwe", "Harare", -17.8, 31.0);
            AddEntry(2785017856, 2801795071, "RW", "Rwanda", "Kigali", -1.9, 30.1);
            AddEntry(2801795072, 2818572287, "MW", "Malawi", "Lilongwe", -13.9, 33.8);

            // Middle East
            AddEntry(2818572288, 2835349503, "SA", "Saudi Arabia", "Riyadh", 24.7, 46.7);
            AddEntry(2835349504, 2852126719, "SA", "Saudi Arabia", "Jeddah", 21.5, 39.2);
            AddEntry(2852126720, 2868903935, "AE", "United Arab Emirates", "Dubai", 25.2, 55.3);
            AddEntry(2868903936, 2885681151, "AE", "United Arab Emirates", "Abu Dhabi", 24.5, 54.7);
            AddEntry(2885681152, 2902458367, "US", "United States", "Private", 0.0, 0.0);
            AddEntry(2902458368, 2919235583, "QA", "Qatar", "Doha", 25.3, 51.5);
            AddEntry(2919235584, 2936012799, "KW", "Kuwait", "Kuwait City", 29.4, 48.0);
            AddEntry(2936012800, 2952790015, "BH", "Bahrain", "Manama", 26.2, 50.6);
            AddEntry(2952790016, 2969567231, "OM", "Oman", "Muscat", 23.6, 58.5);
            AddEntry(2969567232, 2986344447, "IL", "Israel", "Tel Aviv", 32.1, 34.8);
            AddEntry(2986344448, 3003121663, "IL", "Israel", "Jerusalem", 31.8, 35.2);
            AddEntry(3003121664, 3019898879, "TR", "Turkey", "Istanbul", 41.0, 29.0);
            AddEntry(3019898880, 3036676095, "TR", "Turkey", "Ankara", 39.9, 32.9);
            AddEntry(3036676096, 3053453311, "TR", "Turkey", "Izmir", 38.4, 27.1);
            AddEntry(3053453312, 3070230527, "IR", "Iran", "Tehran", 35.7, 51.4);
            AddEntry(3070230528, 3087007743, "IR", "Iran", "Isfahan", 32.7, 51.7);
            AddEntry(3087007744, 3103784959, "IQ", "Iraq", "Baghdad", 33.3, 44.4);
            AddEntry(3103784960, 3120562175, "JO", "Jordan", "Amman", 31.9, 35.9);
            AddEntry(3120562176, 3137339391, "LB", "Lebanon", "Beirut", 33.9, 35.5);
            AddEntry(3137339392, 3154116607, "SY", "Syria", "Damascus", 33.5, 36.3);

            // Central Asia & Caucasus
            AddEntry(3154116608, 3170893823, "GE", "Georgia", "Tbilisi", 41.7, 44.8);
            AddEntry(3170893824, 3187671039, "AM", "Armenia", "Yerevan", 40.2, 44.5);
            AddEntry(3187671040, 3204448255, "AZ", "Azerbaijan", "Baku", 40.4, 49.9);
            AddEntry(3204448256, 3221225471, "KZ", "Kazakhstan", "Almaty", 43.2, 76.9);
            AddEntry(3221225472, 3238002687, "UZ", "Uzbekistan", "Tashkent", 41.3, 69.3);
            AddEntry(3238002688, 3254779903, "KG", "Kyrgyzstan", "Bishkek", 42.9, 74.6);
            AddEntry(3254779904, 3271557119, "TM", "Turkmenistan", "Ashgabat", 37.9, 58.4);
            AddEntry(3271557120, 3288334335, "TJ", "Tajikistan", "Dushanbe", 38.6, 68.8);
            AddEntry(3288334336, 3305111551, "AF", "Afghanistan", "Kabul", 34.5, 69.2);
            AddEntry(3305111552, 3321888767, "MN", "Mongolia", "Ulaanbaatar", 47.9, 106.9);
            AddEntry(3321888768, 3338665983, "KP", "North Korea", "Pyongyang", 39.0, 125.8);

            // Eastern Europe
            AddEntry(3338665984, 3355443199, "BY", "Belarus", "Minsk", 53.9, 27.6);
            AddEntry(3355443200, 3372220415, "LT", "Lithuania", "Vilnius", 54.7, 25.3);
            AddEntry(3372220416, 3388997631, "LV", "Latvia", "Riga", 56.9, 24.1);
            AddEntry(3388997632, 3405774847, "EE", "Estonia", "Tallinn", 59.4, 24.7);
            AddEntry(3405774848, 3422552063, "MD", "Moldova", "Chisinau", 47.0, 28.8);
            AddEntry(3422552064, 3439329279, "RS", "Serbia", "Belgrade", 44.8, 20.5);
            AddEntry(3439329280, 3456106495, "BA", "Bosnia and Herzegovina", "Sarajevo", 43.9, 18.4);
            AddEntry(3456106496, 3472883711, "ME", "Montenegro", "Podgorica", 42.4, 19.3);
            AddEntry(3472883712, 3489660927, "AL", "Albania", "Tirana", 41.3, 19.8);
            AddEntry(3489660928, 3506438143, "MK", "North Macedonia", "Skopje", 42.0, 21.4);
            AddEntry(3506438144, 3523215359, "SI", "Slovenia", "Ljubljana", 46.1, 14.5);

            // Russia (additional)
            AddEntry(3523215360, 3539992575, "RU", "Russia", "Vladivostok", 43.1, 131.9);
            AddEntry(3539992576, 3556769791, "RU", "Russia", "Kazan", 55.8, 49.1);
            AddEntry(3556769792, 3573547007, "RU", "Russia", "Samara", 53.2, 50.2);
            AddEntry(3573547008, 3590324223, "RU", "Russia", "Rostov-on-Don", 47.2, 39.7);
            AddEntry(3590324224, 3607101439, "RU", "Russia", "Krasnodar", 45.0, 39.0);

            // Oceania
            AddEntry(3607101440, 3623878655, "NZ", "New Zealand", "Auckland", -36.8, 174.8);
            AddEntry(3623878656, 3640655871, "NZ", "New Zealand", "Wellington", -41.3, 174.8);
            AddEntry(3640655872, 3657433087, "AU", "Australia", "Brisbane", -27.5, 153.0);
            AddEntry(3657433088, 3674210303, "AU", "Australia", "Perth", -31.9, 115.9);
            AddEntry(3674210304, 3690987519, "AU", "Australia", "Adelaide", -34.9, 138.6);
            AddEntry(3690987520, 3707764735, "FJ", "Fiji", "Suva", -18.1, 178.4);
            AddEntry(3707764736, 3724541951, "PG", "Papua New Guinea", "Port Moresby", -9.5, 147.2);

            // North Africa additional
            AddEntry(3724541952, 3741319167, "SD", "Sudan", "Khartoum", 15.6, 32.5);
            AddEntry(3741319168, 3758096383, "LY", "Libya", "Tripoli", 32.9, 13.2);

            // Multicast & Reserved
            AddEntry(3758096384, 4026531839, "US", "United States", "Multicast", 0.0, 0.0);
        }

        /// <summary>
        /// Appends directly, with no lock and no sort. It is private and called only from
        /// LoadBuiltInRanges during construction, and Initialize sorts the list afterwards.
        /// </summary>
        private void AddEntry(uint start, uint end, string code, string name, string city, double lat, double lon)
        {
            _ranges.Add(new GeoIpRange
            {
                StartNum = start,
                EndNum = end,
                CountryCode = code,
                CountryName = name,
                City = city,
                Latitude = lat,
                Longitude = lon
            });
        }

        /// <summary>
        /// Reset the database
        /// </summary>
        public void Reset()
        {
            // Clears the stats and the block list. It keeps the range table, including ranges
            // added through AddRange, and it keeps the suspicious set.
            lock (_lock)
            {
                _countryStats.Clear();
                _blockedCountries.Clear();
            }
            // Reset outside the lock, like the increment in Lookup.
            _totalLookups = 0;
        }
    }
}
