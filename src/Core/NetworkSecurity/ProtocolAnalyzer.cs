/*
 * Parses one captured payload for a named protocol and returns a loosely typed dictionary of
 * decoded fields plus heuristic alerts. AnalyzeProtocol is the only public entry point; it picks
 * one private analyzer per protocol, and each analyzer builds a fresh dictionary that starts with
 * "protocol" and "raw_length". Analyzers that get past their length checks finish with "alerts",
 * "alert_count" and "is_suspicious". HTTP, SMTP and FTP are decoded as ASCII text and split into
 * lines, while DNS, TLS and the SSH packet header are read as big-endian fields at fixed or
 * computed offsets, with bounds checks before each read. The only state shared between calls is
 * the pattern lists filled in the constructor, which the shown code only reads afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Quarivio.Core.NetworkSecurity
{
    public class ProtocolAnalyzer
    {
        /// <summary>
        /// Substrings matched case-insensitively anywhere in the User-Agent header; scanning stops
        /// at the first hit, so list order decides which entry is named in the alert.
        /// </summary>
        private readonly List<string> _suspiciousUserAgents;
        /// <summary>
        /// Prefixes compared case-insensitively against the start of the request URL, so
        /// "/administrator" matches "/admin" and "/config.php" matches "/config".
        /// </summary>
        private readonly List<string> _suspiciousPaths;
        /// <summary>
        /// Compared as a case-insensitive suffix of the MAIL FROM address, so any address whose
        /// text ends with a listed entry is flagged.
        /// </summary>
        private readonly List<string> _suspiciousSmtpDomains;
        private readonly HashSet<string> _weakCiphers;
        private readonly Dictionary<string, int> _sshAuthFailures;
        private readonly object _sshLock = new object();

        /// <summary>
        /// All pattern lists are built once per instance here; nothing in the shown code adds to
        /// them or removes from them later.
        /// </summary>
        public ProtocolAnalyzer()
        {
            _suspiciousUserAgents = new List<string>
            {
                "sqlmap", "nikto", "nmap", "masscan", "zgrab", "gobuster", "dirbuster",
                "wfuzz", "hydra", "medusa", "burpsuite", "metasploit", "nessus",
                "openvas", "qualys", "acunetix", "w3af", "arachni", "skipfish",
                "webscarab", "paros", "python-requests/1", "curl/7", "wget/1",
                "go-http-client", "java/1", "libwww-perl"
            };

            _suspiciousPaths = new List<string>
            {
                "/admin", "/wp-admin", "/wp-login.php", "/phpmyadmin", "/shell",
                "/cmd", "/exec", "/cgi-bin", "/.env", "/config", "/backup",
                "/.git", "/.svn", "/xmlrpc.php", "/wp-content/uploads",
                "/eval", "/system", "/passwd", "/shadow", "/.htaccess",
                "/.htpasswd", "/web.config", "/server-status", "/server-info",
                "/.well-known", "/actuator", "/api/v1/debug", "/swagger", "/graphql"
            };

            _suspiciousSmtpDomains = new List<string>
            {
                "tempmail.com", "throwaway.email", "guerrillamail.com", "mailinator.com",
                "yopmail.com", "sharklasers.com", "guerrillamailblock.com", "grr.la",
                "dispostable.com", "trashmail.com", "fakeinbox.com", "tempinbox.com"
            };

            _weakCiphers = new HashSet<string>
            {
                "TLS_RSA_WITH_RC4_128_MD5", "TLS_RSA_WITH_RC4_128_SHA",
                "TLS_RSA_WITH_DES_CBC_SHA", "TLS_RSA_EXPORT_WITH_RC4_40_MD5",
                "TLS_RSA_EXPORT_WITH_DES40_CBC_SHA", "TLS_RSA_WITH_3DES_EDE_CBC_SHA",
                "TLS_RSA_WITH_NULL_MD5", "TLS_RSA_WITH_NULL_SHA", "TLS_RSA_WITH_NULL_SHA256",
                "TLS_DHE_RSA_WITH_DES_CBC_SHA", "TLS_ECDHE_RSA_WITH_RC4_128_SHA",
                "TLS_ECDHE_ECDSA_WITH_RC4_128_SHA"
            };

            _sshAuthFailures = new Dictionary<string, int>();
        }

        /// <summary>
        /// A null or empty payload returns an empty dictionary with no keys at all, not even
        /// "protocol". A null protocol throws when it is upper-cased. Unrecognized protocol names
        /// return only the name as passed and the payload length.
        /// </summary>
        public Dictionary<string, object> AnalyzeProtocol(byte[] payload, string protocol)
        {
            if (payload == null || payload.Length == 0)
                return new Dictionary<string, object>();

            // Upper-casing with the invariant culture makes "http", "Http" and "HTTP" route the
            // same way; "SSL" and "TLS" share one analyzer.
            switch (protocol.ToUpperInvariant())
            {
                case "HTTP":
                    return AnalyzeHttp(payload);
                case "DNS":
                    return AnalyzeDns(payload);
                case "SMTP":
                    return AnalyzeSmtp(payload);
                case "FTP":
                    return AnalyzeFtp(payload);
                case "SSH":
                    return AnalyzeSsh(payload);
                case "SSL":
                case "TLS":
                    return AnalyzeTls(payload);
                default:
                    return new Dictionary<string, object>
                    {
                        { "protocol", protocol },
                        { "raw_length", payload.Length }
                    };
            }
        }

        /// <summary>
        /// Reads the start line and headers of one HTTP message and flags attack-like URLs, tool
        /// User-Agents and oversized values; any body after the blank line is ignored.
        /// </summary>
        private Dictionary<string, object> AnalyzeHttp(byte[] payload)
        {
            var result = new Dictionary<string, object>();
            // ASCII decoding turns every byte above 0x7F into '?', so non-ASCII URL or header text
            // will not match any pattern literally.
            string text = Encoding.ASCII.GetString(payload);

            result["protocol"] = "HTTP";
            result["raw_length"] = payload.Length;

            var alerts = new List<string>();

            // Parse HTTP request/response line
            var lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length == 0)
                return result;

            // Lines are split only on CRLF; a payload using bare LF becomes a single line, so no
            // headers are parsed from it.
            string startLine = lines[0];

            // Method names must be upper case and followed by a space; "get / HTTP/1.1" is neither
            // a request nor a response and gets no "type" key.
            if (startLine.StartsWith("GET ") || startLine.StartsWith("POST ") ||
                startLine.StartsWith("PUT ") || startLine.StartsWith("DELETE ") ||
                startLine.StartsWith("HEAD ") || startLine.StartsWith("OPTIONS ") ||
                startLine.StartsWith("PATCH ") || startLine.StartsWith("CONNECT "))
            {
                // HTTP Request
                result["type"] = "request";
                // Splits on single spaces, e.g. "GET /a?b=1 HTTP/1.1" gives method "GET", url
                // "/a?b=1" and version "HTTP/1.1".
                var parts = startLine.Split(' ');
                if (parts.Length >= 2)
                {
                    result["method"] = parts[0];
                    result["url"] = parts[1];
                    if (parts.Length >= 3)
                        result["version"] = parts[2];
                }

                // Check for SQL injection patterns
                string url = parts.Length >= 2 ? parts[1] : string.Empty;
                // The checks below run on the URL exactly as sent and are case-sensitive: "%3c" or
                // "union" do not match. Each check is independent, so one URL can raise several
                // alerts.
                if (url.Contains("%27") || url.Contains("%22") || url.Contains("%3C") ||
                    url.Contains("%3E") || url.Contains("%00"))
                {
                    alerts.Add("Encoded special characters in URL");
                }
                if (url.Contains("UNION") || url.Contains("SELECT") || url.Contains("DROP") ||
                    url.Contains("INSERT") || url.Contains("UPDATE") || url.Contains("DELETE FROM"))
                {
                    alerts.Add("SQL keywords detected in URL");
                }
                if (url.Contains("<script") || url.Contains("javascript:") || url.Contains("onerror="))
                {
                    alerts.Add("XSS pattern detected in URL");
                }
                if (url.Contains("../") || url.Contains("..\\"))
                {
                    alerts.Add("Directory traversal pattern in URL");
                }

                // Check for suspicious paths
                foreach (var path in _suspiciousPaths)
                {
                    // At most one path alert is raised, for the first matching prefix in list
                    // order.
                    if (url.StartsWith(path, StringComparison.OrdinalIgnoreCase))
                    {
                        alerts.Add($"Access to suspicious path: {path}");
                        break;
                    }
                }
            }
            else if (startLine.StartsWith("HTTP/"))
            {
                // HTTP Response
                result["type"] = "response";
                // E.g. "HTTP/1.1 404 Not Found" gives version "HTTP/1.1", status_code 404 and
                // status_text "Not Found" (the remaining words rejoined with spaces).
                var parts = startLine.Split(' ');
                if (parts.Length >= 2)
                {
                    result["version"] = parts[0];
                    // A non-numeric status leaves "status_code" absent rather than set to zero.
                    if (int.TryParse(parts[1], out int statusCode))
                        result["status_code"] = statusCode;
                    if (parts.Length >= 3)
                        result["status_text"] = string.Join(" ", parts.Skip(2));
                }
            }

            // Parse headers
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Headers run from the second line up to the first empty line, which ends the header
            // block. Lines with no colon, or a colon in the first position, are skipped; a
            // repeated header name overwrites the earlier value. The case-insensitive comparer
            // lets the lookups below match any header casing.
            for (int i = 1; i < lines.Length; i++)
            {
                if (string.IsNullOrEmpty(lines[i]))
                    break;

                int colonIndex = lines[i].IndexOf(':');
                if (colonIndex > 0)
                {
                    string key = lines[i].Substring(0, colonIndex).Trim();
                    string value = lines[i].Substring(colonIndex + 1).Trim();
                    headers[key] = value;
                }
            }

            // Headers are stored even when the start line was neither a request nor a response.
            result["headers"] = headers;
            result["header_count"] = headers.Count;

            // Check User-Agent
            if (headers.TryGetValue("User-Agent", out string userAgent))
            {
                result["user_agent"] = userAgent;
                // E.g. "curl/7.88.1" matches the "curl/7" entry; only the first matching entry is
                // reported.
                foreach (var sua in _suspiciousUserAgents)
                {
                    if (userAgent.IndexOf(sua, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        alerts.Add($"Suspicious User-Agent: {sua}");
                        break;
                    }
                }
            }

            // Check for suspicious headers
            if (headers.TryGetValue("Cookie", out string cookie))
            {
                result["cookie_length"] = cookie.Length;
                // Length is counted in characters of the trimmed header value; exactly 4096 is not
                // flagged.
                if (cookie.Length > 4096)
                    alerts.Add("Oversized cookie detected");
            }

            // A missing or non-integer Content-Length adds neither the key nor an alert; 10485760
            // is 10 × 1024 × 1024.
            if (headers.TryGetValue("Content-Length", out string clText) &&
                int.TryParse(clText, out int contentLength))
            {
                result["content_length"] = contentLength;
                if (contentLength > 10485760) // 10MB
                    alerts.Add("Very large content-length");
            }

            if (headers.TryGetValue("Content-Type", out string contentType))
            {
                result["content_type"] = contentType;
            }

            if (headers.TryGetValue("Host", out string host))
            {
                result["host"] = host;
            }

            // These three keys are written last, so they appear only when the method reaches the
            // end.
            result["alerts"] = alerts;
            result["alert_count"] = alerts.Count;
            result["is_suspicious"] = alerts.Count > 0;

            return result;
        }

        /// <summary>
        /// Decodes the fixed DNS header, walks the question section and, for responses only, the
        /// answer section, flagging names and records that look like tunnelling, DGA or fast-flux.
        /// </summary>
        private Dictionary<string, object> AnalyzeDns(byte[] payload)
        {
            var result = new Dictionary<string, object>();
            result["protocol"] = "DNS";
            result["raw_length"] = payload.Length;

            var alerts = new List<string>();

            // Anything shorter than the 12-byte header returns early with an "error" key and no
            // alert keys.
            if (payload.Length < 12)
            {
                result["error"] = "DNS packet too short";
                return result;
            }

            // Parse DNS header
            ushort transactionId = (ushort)((payload[0] << 8) | payload[1]);
            // Each header field is two bytes, most significant byte first, e.g. bytes 0x01 0x00
            // give 256.
            ushort flags = (ushort)((payload[2] << 8) | payload[3]);
            ushort qdcount = (ushort)((payload[4] << 8) | payload[5]);
            ushort ancount = (ushort)((payload[6] << 8) | payload[7]);
            ushort nscount = (ushort)((payload[8] << 8) | payload[9]);
            ushort arcount = (ushort)((payload[10] << 8) | payload[11]);

            // The top bit of the flags is the response bit, bits 11–14 the opcode and the low four
            // bits the rcode; e.g. flags 0x8183 give a response with opcode 0 and rcode 3.
            bool isResponse = (flags & 0x8000) != 0;
            int opcode = (flags >> 11) & 0x0F;
            int rcode = flags & 0x0F;

            result["transaction_id"] = transactionId;
            result["is_response"] = isResponse;
            result["opcode"] = opcode;
            result["rcode"] = rcode;
            result["question_count"] = qdcount;
            result["answer_count"] = ancount;
            result["authority_count"] = nscount;
            result["additional_count"] = arcount;

            // Parse DNS questions
            int offset = 12;
            var questions = new List<Dictionary<string, object>>();

            // Bounded by both the declared count and the payload, so a header claiming more
            // questions than are present stops early instead of reading past the end.
            for (int i = 0; i < qdcount && offset < payload.Length; i++)
            {
                // ParseDnsName advances offset past the name, after which four more bytes are
                // needed for type and class.
                string name = ParseDnsName(payload, ref offset);
                if (offset + 4 > payload.Length) break;

                ushort qtype = (ushort)((payload[offset] << 8) | payload[offset + 1]);
                ushort qclass = (ushort)((payload[offset + 2] << 8) | payload[offset + 3]);
                offset += 4;

                var question = new Dictionary<string, object>
                {
                    { "name", name },
                    { "type", DnsTypeToString(qtype) },
                    { "type_num", qtype },
                    { "class", qclass }
                };
                questions.Add(question);

                // Check for suspicious DNS queries
                if (name.Length > 50)
                {
                    // The length includes the dots ParseDnsName inserts between labels, so it is
                    // the printed length of the name.
                    alerts.Add($"Long DNS query name: {name.Length} chars");
                }

                // Check for excessive subdomain nesting
                int labelCount = (name.Split('.')).Length;
                // More than five means six or more dot-separated labels, e.g.
                // "a.b.c.d.example.com".
                if (labelCount > 5)
                {
                    alerts.Add($"Deep subdomain nesting: {labelCount} levels");
                }

                // Check for high-entropy domain names (DGA detection)
                double entropy = CalculateEntropy(name.Split('.')[0]);
                // Only the leftmost label is measured; entropy over n distinct characters is at
                // most log2(n), so exceeding 3.5 bits needs at least 12 distinct characters (log2
                // 11 ≈ 3.46).
                if (entropy > 3.5)
                {
                    alerts.Add($"High entropy in domain label: {entropy:F2}");
                }

                // Check for DGA patterns
                if (IsDgaDomain(name))
                {
                    alerts.Add("Potential DGA domain detected");
                }

                // Check for TXT record queries (potential data exfiltration)
                if (qtype == 16 || qtype == 99) // TXT or SPF
                {
                    // Raised for every TXT (16) or SPF (99) question, whether or not answers
                    // follow.
                    alerts.Add($"Unusual record type requested: {DnsTypeToString(qtype)}");
                }
            }

            result["questions"] = questions;

            // Parse answers if response
            if (isResponse)
            {
                // Answers are read from wherever question parsing left offset, so the question
                // section must be walked first; if it stopped early, answers start at that point.
                var answers = new List<Dictionary<string, object>>();
                for (int i = 0; i < ancount && offset < payload.Length; i++)
                {
                    string name = ParseDnsName(payload, ref offset);
                    // Each answer's fixed part after the name is 10 bytes: type (2), class (2),
                    // TTL (4) and rdata length (2).
                    if (offset + 10 > payload.Length) break;

                    ushort atype = (ushort)((payload[offset] << 8) | payload[offset + 1]);
                    ushort aclass = (ushort)((payload[offset + 2] << 8) | payload[offset + 3]);
                    // TTL is a 32-bit big-endian value in seconds.
                    uint ttl = (uint)((payload[offset + 4] << 24) | (payload[offset + 5] << 16) |
                                      (payload[offset + 6] << 8) | payload[offset + 7]);
                    ushort rdlength = (ushort)((payload[offset + 8] << 8) | payload[offset + 9]);
                    offset += 10;

                    var answer = new Dictionary<string, object>
                    {
                        { "name", name },
                        { "type", DnsTypeToString(atype) },
                        { "ttl", ttl },
                        { "rdlength", rdlength }
                    };

                    // An address is decoded only for type A with exactly four bytes of rdata
                    // present, written as four dotted decimals.
                    if (atype == 1 && rdlength == 4 && offset + 4 <= payload.Length)
                    {
                        // A record - IP address
                        answer["address"] = $"{payload[offset]}.{payload[offset + 1]}.{payload[offset + 2]}.{payload[offset + 3]}";
                    }

                    // Check for fast-flux indicators (very low TTL)
                    if (ttl < 60)
                    {
                        // One alert is added per answer, so a response with three answers under 60
                        // seconds yields three alerts.
                        alerts.Add($"Very low TTL ({ttl}s) - possible fast-flux");
                    }

                    // Check for large TXT records (possible data exfiltration)
                    if (atype == 16 && rdlength > 200)
                    {
                        alerts.Add($"Large TXT record ({rdlength} bytes) - possible data exfiltration");
                    }

                    // Rdata is skipped by its declared length; if that moves offset past the end,
                    // the loop condition ends the answer walk.
                    offset += rdlength;
                    answers.Add(answer);
                }

                result["answers"] = answers;

                // Check for NXDOMAIN
                if (rcode == 3)
                {
                    // The NXDOMAIN check sits inside the response branch, so rcode 3 on a query is
                    // recorded but not flagged.
                    alerts.Add("NXDOMAIN response - domain does not exist");
                }
            }

            result["alerts"] = alerts;
            result["alert_count"] = alerts.Count;
            result["is_suspicious"] = alerts.Count > 0;

            return result;
        }

        /// <summary>
        /// Treats the payload as an SMTP transcript; each line is matched against the command
        /// prefixes below in order and only the first matching branch runs.
        /// </summary>
        private Dictionary<string, object> AnalyzeSmtp(byte[] payload)
        {
            var result = new Dictionary<string, object>();
            string text = Encoding.ASCII.GetString(payload);

            result["protocol"] = "SMTP";
            result["raw_length"] = payload.Length;

            var alerts = new List<string>();

            // Split into commands
            var lines = text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string command = string.Empty;
            string mailFrom = string.Empty;
            string rcptTo = string.Empty;
            var recipients = new List<string>();

            // Repeated commands overwrite earlier result fields, while alerts and recipients
            // accumulate across lines.
            foreach (var line in lines)
            {
                if (line.StartsWith("HELO ", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("EHLO ", StringComparison.OrdinalIgnoreCase))
                {
                    command = line.Split(' ')[0].ToUpperInvariant();
                    // Substring(5) drops "HELO " or "EHLO " and keeps the announced domain.
                    result["greeting_domain"] = line.Substring(5).Trim();
                }
                else if (line.StartsWith("MAIL FROM:", StringComparison.OrdinalIgnoreCase))
                {
                    mailFrom = line.Substring(10).Trim().Trim('<', '>');
                    result["mail_from"] = mailFrom;

                    // Only the first matching domain in list order is reported per MAIL FROM line.
                    foreach (var domain in _suspiciousSmtpDomains)
                    {
                        if (mailFrom.EndsWith(domain, StringComparison.OrdinalIgnoreCase))
                        {
                            alerts.Add($"Suspicious sender domain: {domain}");
                            break;
                        }
                    }
                }
                else if (line.StartsWith("RCPT TO:", StringComparison.OrdinalIgnoreCase))
                {
                    // Eight characters cover "RCPT TO:"; every recipient is appended, duplicates
                    // included.
                    rcptTo = line.Substring(8).Trim().Trim('<', '>');
                    recipients.Add(rcptTo);
                }
                else if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                {
                    // Any line starting with "DATA", in any case, sets the flag.
                    result["has_data"] = true;
                }
                else if (line.StartsWith("Subject:", StringComparison.OrdinalIgnoreCase))
                {
                    string subject = line.Substring(8).Trim();
                    result["subject"] = subject;

                    // The phrase checks are case-sensitive, so "Urgent" or "winner" do not match.
                    if (subject.Contains("URGENT") || subject.Contains("ACT NOW") ||
                        subject.Contains("LIMITED TIME") || subject.Contains("WINNER") ||
                        subject.Contains("CONGRATULATIONS") || subject.Contains("FREE MONEY"))
                    {
                        alerts.Add("Spam-like subject detected");
                    }
                }
                else if (line.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))
                {
                    // These substrings may appear anywhere on the Content-Type line and are
                    // matched case-sensitively.
                    if (line.Contains("application/x-msdownload") ||
                        line.Contains("application/x-msdos-program") ||
                        line.Contains(".exe") || line.Contains(".bat") ||
                        line.Contains(".cmd") || line.Contains(".scr") ||
                        line.Contains(".pif") || line.Contains(".vbs") ||
                        line.Contains(".js") || line.Contains(".wsf"))
                    {
                        alerts.Add("Dangerous attachment type detected");
                    }
                }
            }

            result["recipients"] = recipients;
            result["recipient_count"] = recipients.Count;

            // Fires from 51 recipients upward; exactly 50 is not flagged.
            if (recipients.Count > 50)
            {
                alerts.Add($"Mass mailing detected: {recipients.Count} recipients");
            }

            // Extract sender domain
            if (!string.IsNullOrEmpty(mailFrom) && mailFrom.Contains("@"))
            {
                string domain = mailFrom.Split('@')[1];
                result["sender_domain"] = domain;
            }

            result["alerts"] = alerts;
            result["alert_count"] = alerts.Count;
            result["is_suspicious"] = alerts.Count > 0;

            return result;
        }

        /// <summary>
        /// Scans FTP client commands and server replies line by line; prefixes are tested on an
        /// upper-cased, trimmed copy while values are cut from the original line.
        /// </summary>
        private Dictionary<string, object> AnalyzeFtp(byte[] payload)
        {
            var result = new Dictionary<string, object>();
            string text = Encoding.ASCII.GetString(payload);

            result["protocol"] = "FTP";
            result["raw_length"] = payload.Length;

            var alerts = new List<string>();

            var lines = text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                string upper = line.ToUpperInvariant().Trim();

                if (upper.StartsWith("USER "))
                {
                    string username = line.Substring(5).Trim();
                    result["username"] = username;

                    // Both "anonymous" and "ftp" are compared case-insensitively.
                    if (username.Equals("anonymous", StringComparison.OrdinalIgnoreCase) ||
                        username.Equals("ftp", StringComparison.OrdinalIgnoreCase))
                    {
                        alerts.Add("Anonymous FTP access attempted");
                    }
                }
                else if (upper.StartsWith("PASS "))
                {
                    result["has_password"] = true;
                    // Every PASS line adds its own alert, whatever username preceded it.
                    alerts.Add("FTP password sent in clear text");
                }
                else if (upper.StartsWith("CWD ") || upper.StartsWith("MKD ") ||
                         upper.StartsWith("RMD "))
                {
                    // Substring(4) drops the three-letter command and its space.
                    string path = line.Substring(4).Trim();
                    result["path"] = path;

                    // Path checks are case-sensitive, so "c:\windows" does not match.
                    if (path.Contains("..") || path.Contains("/etc/") || path.Contains("/root/") ||
                        path.Contains("C:\\Windows") || path.Contains("C:\\Users"))
                    {
                        alerts.Add($"Directory traversal or sensitive path access: {path}");
                    }
                }
                else if (upper.StartsWith("RETR ") || upper.StartsWith("STOR "))
                {
                    string file = line.Substring(5).Trim();
                    result["filename"] = file;

                    // Extension checks are case-sensitive, so "SETUP.EXE" is not flagged.
                    if (file.EndsWith(".exe") || file.EndsWith(".bat") || file.EndsWith(".cmd") ||
                        file.EndsWith(".ps1") || file.EndsWith(".vbs") || file.EndsWith(".dll") ||
                        file.EndsWith(".scr") || file.EndsWith(".msi"))
                    {
                        alerts.Add($"Suspicious file transfer: {file}");
                    }
                }
                else if (upper.StartsWith("SITE "))
                {
                    alerts.Add($"FTP SITE command used: {line}");
                }
                else if (upper.StartsWith("530")) // Login failed
                {
                    // Any line beginning with reply code 530 counts, one alert per line.
                    alerts.Add("FTP login failure - possible brute force");
                }
            }

            result["alerts"] = alerts;
            result["alert_count"] = alerts.Count;
            result["is_suspicious"] = alerts.Count > 0;

            return result;
        }

        /// <summary>
        /// Runs two independent checks: the text identification line when the payload starts with
        /// "SSH-", and a binary packet header read from the first six bytes of any payload long
        /// enough.
        /// </summary>
        private Dictionary<string, object> AnalyzeSsh(byte[] payload)
        {
            var result = new Dictionary<string, object>();
            string text = Encoding.ASCII.GetString(payload);

            result["protocol"] = "SSH";
            result["raw_length"] = payload.Length;

            var alerts = new List<string>();

            // SSH identification string
            if (text.StartsWith("SSH-"))
            {
                // Identification lines may end in CRLF or bare LF; only the first non-empty line
                // is used.
                var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length > 0)
                {
                    result["version_string"] = lines[0];

                    // Parse version
                    var parts = lines[0].Split('-');
                    // Splitting on '-' gives e.g. "SSH-2.0-Server_1.0" → protocol "2.0", software
                    // "Server_1.0"; a hyphen inside the software text cuts software_version at
                    // that hyphen.
                    if (parts.Length >= 3)
                    {
                        result["protocol_version"] = parts[1];
                        result["software_version"] = parts[2];

                        // Check for outdated SSH versions
                        if (parts[1] == "1.0" || parts[1] == "1.5" || parts[1] == "1.99")
                        {
                            // Only the exact strings "1.0", "1.5" and "1.99" are flagged.
                            alerts.Add("Outdated SSH protocol version detected");
                        }
                    }
                }
            }

            // Parse SSH packet structure
            if (payload.Length >= 6)
            {
                // These bytes are read as a binary header even when the payload was an
                // identification string, in which case the values come from its ASCII text.
                uint packetLength = (uint)((payload[0] << 24) | (payload[1] << 16) |
                                           (payload[2] << 8) | payload[3]);
                byte paddingLength = payload[4];
                // Byte 4 is the padding length and byte 5 the message type that decides the
                // branches below.
                byte messageType = payload[5];

                result["packet_length"] = packetLength;
                result["message_type"] = messageType;

                // SSH_MSG_USERAUTH_FAILURE (51)
                if (messageType == 51)
                {
                    // A payload yields at most one failure alert; no count of failures is kept
                    // across calls here.
                    result["auth_failure"] = true;
                    alerts.Add("SSH authentication failure");
                }
                // SSH_MSG_USERAUTH_SUCCESS (52)
                else if (messageType == 52)
                {
                    result["auth_success"] = true;
                }
                // SSH_MSG_USERAUTH_REQUEST (50)
                else if (messageType == 50)
                {
                    result["auth_request"] = true;
                }
            }

            result["alerts"] = alerts;
            result["alert_count"] = alerts.Count;
            result["is_suspicious"] = alerts.Count > 0;

            return result;
        }

        /// <summary>
        /// Decodes the 5-byte TLS record header, flags old protocol versions and, for a
        /// ClientHello, lists offered cipher suites and the SNI host name.
        /// </summary>
        private Dictionary<string, object> AnalyzeTls(byte[] payload)
        {
            var result = new Dictionary<string, object>();

            result["protocol"] = "TLS";
            result["raw_length"] = payload.Length;

            var alerts = new List<string>();

            // Fewer than five bytes returns early with an "error" key and no alert keys.
            if (payload.Length < 5)
            {
                result["error"] = "TLS record too short";
                return result;
            }

            // Byte 0 is the content type (0x16 for handshake), bytes 1–2 the record version and
            // bytes 3–4 the record length.
            byte contentType = payload[0];
            ushort version = (ushort)((payload[1] << 8) | payload[2]);
            ushort recordLength = (ushort)((payload[3] << 8) | payload[4]);

            result["content_type"] = contentType;
            // Formatted as four hex digits, e.g. 0x0303.
            result["record_version"] = $"0x{version:X4}";
            result["record_length"] = recordLength;

            // TLS version check
            string versionStr = "Unknown";
            // Values other than these five stay "Unknown" and raise no version alert.
            if (version == 0x0300) versionStr = "SSL 3.0";
            else if (version == 0x0301) versionStr = "TLS 1.0";
            else if (version == 0x0302) versionStr = "TLS 1.1";
            else if (version == 0x0303) versionStr = "TLS 1.2";
            else if (version == 0x0304) versionStr = "TLS 1.3";

            result["version_string"] = versionStr;

            // Check for weak TLS versions
            if (version == 0x0300)
            {
                alerts.Add("SSLv3 detected - vulnerable to POODLE");
            }
            else if (version == 0x0301 && !(contentType == 0x16 && payload.Length > 5 && payload[5] == 0x01))
            {
                // The record-level TLS 1.0 alert is skipped for handshake records whose type byte
                // is ClientHello; for those the client_version check further down decides instead.
                alerts.Add("TLS 1.0 detected - deprecated");
            }
            else if (version == 0x0302)
            {
                alerts.Add("TLS 1.1 detected - deprecated");
            }

            // Parse handshake type for ClientHello/ServerHello
            if (contentType == 0x16 && payload.Length > 5) // Handshake
            {
                // Handshake type at offset 5
                int handshakeOffset = 5;
                // Type byte sits right after the 5-byte record header.
                if (handshakeOffset < payload.Length)
                {
                    byte handshakeType = payload[handshakeOffset];
                    result["handshake_type"] = handshakeType;

                    // ClientHello = 0x01
                    if (handshakeType == 0x01 && payload.Length > handshakeOffset + 38)
                    {
                        // Requires at least 44 bytes so the client version and 32-byte random can
                        // be read.
                        result["is_client_hello"] = true;

                        // Parse cipher suites
                        int csOffset = handshakeOffset + 4; // Skip handshake type (1) + length (3)

                        // Client version
                        ushort clientVersion = (ushort)((payload[csOffset] << 8) | payload[csOffset + 1]);
                        // Client version sits at offset 9, after handshake type (1) and 24-bit
                        // length (3).
                        result["client_version"] = $"0x{clientVersion:X4}";
                        if (clientVersion == 0x0301)
                            alerts.Add("TLS 1.0 detected - deprecated");
                        csOffset += 2;

                        // Random (32 bytes)
                        csOffset += 32;

                        // Session ID length
                        if (csOffset < payload.Length)
                        {
                            // After the random, csOffset is 43; the session ID of the given length
                            // is skipped.
                            byte sessionIdLength = payload[csOffset];
                            csOffset += 1 + sessionIdLength;

                            // Cipher suites length
                            if (csOffset + 2 <= payload.Length)
                            {
                                // The cipher suite block length is in bytes, two per suite.
                                ushort cipherLength = (ushort)((payload[csOffset] << 8) | payload[csOffset + 1]);
                                csOffset += 2;

                                var ciphers = new List<string>();
                                // Bounded by both the declared length and the payload, e.g. a
                                // length of 6 gives three codes; an odd trailing byte is ignored.
                                for (int i = csOffset; i + 2 <= Math.Min(csOffset + cipherLength, payload.Length); i += 2)
                                {
                                    ushort cipher = (ushort)((payload[i] << 8) | payload[i + 1]);
                                    ciphers.Add($"0x{cipher:X4}");
                                }

                                result["cipher_suites"] = ciphers;
                                result["cipher_suite_count"] = ciphers.Count;
                            }
                        }

                        // Check for SNI (Server Name Indication)
                        string sni = ExtractSni(payload, handshakeOffset);
                        // ExtractSni re-walks the ClientHello from the handshake start on its own,
                        // independent of the cipher parsing above.
                        if (!string.IsNullOrEmpty(sni))
                        {
                            result["sni"] = sni;
                        }
                    }
                    // ServerHello = 0x02
                    else if (handshakeType == 0x02)
                    {
                        result["is_server_hello"] = true;
                    }
                }
            }

            result["alerts"] = alerts;
            result["alert_count"] = alerts.Count;
            result["is_suspicious"] = alerts.Count > 0;

            return result;
        }

        /// <summary>
        /// Reads a possibly compressed DNS name starting at offset and leaves offset just after the
        /// name as it appears at that position, so callers can continue with the fields that
        /// follow.
        /// </summary>
        private string ParseDnsName(byte[] data, ref int offset)
        {
            var labels = new List<string>();
            // Caps pointer following at 10, bounding the walk when pointers refer to each other.
            int maxJumps = 10;
            int jumps = 0;
            int originalOffset = -1;
            bool jumped = false;

            while (offset < data.Length && jumps < maxJumps)
            {
                byte labelLength = data[offset];

                if (labelLength == 0)
                {
                    offset++;
                    break;
                }

                // A length byte with its top two bits set is a pointer: its low six bits plus the
                // next byte form a 14-bit offset from the message start, e.g. 0xC0 0x0C points to
                // offset 12.
                if ((labelLength & 0xC0) == 0xC0)
                {
                    // Compression pointer
                    if (offset + 1 >= data.Length)
                        break;

                    int pointer = ((labelLength & 0x3F) << 8) | data[offset + 1];
                    if (!jumped)
                    {
                        // The resume position, just past the two-byte pointer, is recorded only on
                        // the first jump; later jumps leave it unchanged.
                        originalOffset = offset + 2;
                    }
                    offset = pointer;
                    jumped = true;
                    jumps++;
                }
                else
                {
                    offset++;
                    // A label running past the payload ends the parse, returning the labels read
                    // so far.
                    if (offset + labelLength > data.Length)
                        break;

                    labels.Add(Encoding.ASCII.GetString(data, offset, labelLength));
                    offset += labelLength;
                }
            }

            // After a jump, offset is restored to the bytes following the first pointer; without a
            // jump it already sits after the terminating zero byte.
            if (jumped && originalOffset >= 0)
            {
                offset = originalOffset;
            }

            // Labels are joined with dots and no trailing dot; the root name returns "".
            return string.Join(".", labels);
        }

        /// <summary>
        /// Unlisted type codes fall back to "TYPE" plus the number, e.g. 65 → "TYPE65".
        /// </summary>
        private string DnsTypeToString(ushort qtype)
        {
            switch (qtype)
            {
                case 1: return "A";
                case 2: return "NS";
                case 5: return "CNAME";
                case 6: return "SOA";
                case 12: return "PTR";
                case 15: return "MX";
                case 16: return "TXT";
                case 28: return "AAAA";
                case 33: return "SRV";
                case 35: return "NAPTR";
                case 99: return "SPF";
                case 252: return "AXFR";
                case 255: return "ANY";
                default: return $"TYPE{qtype}";
            }
        }

        /// <summary>
        /// Shannon entropy in bits per character over the character frequencies of input; "google"
        /// (g and o twice, l and e once) gives about 1.92, an empty string gives 0.
        /// </summary>
        private double CalculateEntropy(string input)
        {
            if (string.IsNullOrEmpty(input))
                return 0;

            var frequencies = new Dictionary<char, int>();
            foreach (char c in input)
            {
                if (frequencies.ContainsKey(c))
                    frequencies[c]++;
                else
                    frequencies[c] = 1;
            }

            double entropy = 0;
            int len = input.Length;

            foreach (var kvp in frequencies)
            {
                double probability = (double)kvp.Value / len;
                if (probability > 0)
                {
                    entropy -= probability * Math.Log(probability, 2);
                }
            }

            return entropy;
        }

        /// <summary>
        /// Scores the leftmost label of a dotted name for machine-generated-looking text, using
        /// character classes and entropy.
        /// </summary>
        private bool IsDgaDomain(string domain)
        {
            if (string.IsNullOrEmpty(domain))
                return false;

            var parts = domain.Split('.');
            // A name without any dot is never flagged.
            if (parts.Length < 2)
                return false;

            // Only the leftmost label is examined, and labels shorter than 8 characters return
            // false.
            string label = parts[0];

            // Check for DGA patterns
            if (label.Length < 8)
                return false;

            // Check for consonant-heavy strings (typical of DGA)
            int consonantCount = 0;
            int vowelCount = 0;
            int digitCount = 0;
            // "y" counts as a consonant; hyphens and other non-alphanumerics fall in no class but
            // still count in the label length.
            string vowels = "aeiou";

            foreach (char c in label.ToLowerInvariant())
            {
                if (char.IsDigit(c))
                    digitCount++;
                else if (vowels.Contains(c.ToString()))
                    vowelCount++;
                else if (char.IsLetter(c))
                    consonantCount++;
            }

            // Ratios use the full label length as denominator.
            double consonantRatio = (double)consonantCount / label.Length;
            double digitRatio = (double)digitCount / label.Length;

            // Three rules are tried in order: entropy above 3.5 with more than 60% consonants;
            // more than 40% digits with over 12 characters, e.g. "x7k2q9p4z8m3w1" (14 characters,
            // 7 digits); or entropy above 4.0, which needs at least 17 distinct characters.
            double entropy = CalculateEntropy(label);

            // High entropy + high consonant ratio = likely DGA
            if (entropy > 3.5 && consonantRatio > 0.6)
                return true;

            // High digit ratio + long label = likely DGA
            if (digitRatio > 0.4 && label.Length > 12)
                return true;

            // Very high entropy
            if (entropy > 4.0)
                return true;

            return false;
        }

        /// <summary>
        /// Walks a ClientHello from its handshake header to the extensions block and returns the
        /// first host name in the server_name extension, or null.
        /// </summary>
        private string ExtractSni(byte[] data, int handshakeOffset)
        {
            try
            {
                // Skip handshake type (1) + length (3) + version (2) + random (32)
                int offset = handshakeOffset + 4;
                // With the handshake at offset 5, offset reaches 43 here, the session ID length
                // byte.
                offset += 2;  // Client version
                offset += 32; // Random

                if (offset >= data.Length)
                    return null;

                // Session ID length
                byte sessionIdLength = data[offset];
                offset += 1 + sessionIdLength;

                if (offset + 2 > data.Length)
                    return null;

                // Cipher suites length
                ushort cipherLength = (ushort)((data[offset] << 8) | data[offset + 1]);
                // The whole cipher suite list is skipped using its declared byte length.
                offset += 2 + cipherLength;

                if (offset >= data.Length)
                    return null;

                // Compression methods length
                byte compMethodLength = data[offset];
                // Compression methods are skipped the same way, via their one-byte length.
                offset += 1 + compMethodLength;

                if (offset + 2 > data.Length)
                    return null;

                // Extensions length
                ushort extensionsLength = (ushort)((data[offset] << 8) | data[offset + 1]);
                offset += 2;

                // The extension end is clamped to the payload so a declared length larger than the
                // capture cannot drive reads past it.
                int extEnd = Math.Min(offset + extensionsLength, data.Length);

                // Parse extensions
                while (offset + 4 <= extEnd)
                {
                    // Each extension starts with a 2-byte type and a 2-byte length.
                    ushort extType = (ushort)((data[offset] << 8) | data[offset + 1]);
                    ushort extLength = (ushort)((data[offset + 2] << 8) | data[offset + 3]);
                    offset += 4;

                    // SNI extension type = 0
                    if (extType == 0 && offset + extLength <= extEnd)
                    {
                        // Server Name List
                        int listOffset = offset + 2; // Skip SNI list length
                        // Skips the 2-byte server name list length; each entry is a name type (1
                        // byte), name length (2 bytes) and the name.
                        if (listOffset + 3 <= extEnd)
                        {
                            byte nameType = data[listOffset];
                            ushort nameLength = (ushort)((data[listOffset + 1] << 8) | data[listOffset + 2]);
                            listOffset += 3;

                            // Only a host-name entry (type 0) that fits inside the extensions is
                            // returned, and only the first entry of the list is examined.
                            if (nameType == 0 && listOffset + nameLength <= extEnd)
                            {
                                return Encoding.ASCII.GetString(data, listOffset, nameLength);
                            }
                        }
                    }

                    // Non-SNI extensions, and an SNI extension whose first entry is not used, are
                    // skipped by their declared length.
                    offset += extLength;
                }
            }
            catch
            {
                // Ignore parsing errors
            }

            // Null means no server_name host name was found, the message was truncated, or parsing
            // threw.
            return null;
        }
    }
}
