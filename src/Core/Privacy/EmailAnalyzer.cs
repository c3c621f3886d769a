/*
 * Parses a raw email string into headers, MIME body parts and attachments, then scores the message
 * for spam and phishing. Analyze runs the steps in a fixed order, and each step reads what earlier
 * steps stored in the shared EmailAnalysisResult. Header parsing fills the header fields and the
 * sender fields. Body parsing then uses the parsed Content-Type to split MIME parts, recursing
 * into nested multiparts. Authentication flags come from the Authentication-Results header. Spam
 * scoring sums weighted signals against a 5.0 threshold, phishing detection collects weighted
 * indicators with its own 5.0 cut-off, an LLM-text check adds only a zero-weight note, and URLs
 * are pulled from the whole raw text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using Quarivio.Core.Protection;

namespace Quarivio.Core.Privacy
{
    /// <summary>
    /// One text section of a message, either the whole body of a single-part message or one leaf of
    /// a MIME tree. Content holds the text exactly as found after the part headers. The transfer
    /// encoding is only recorded in Encoding and is never applied, so base64 or quoted-printable
    /// text stays encoded.
    /// </summary>
    public class EmailBodyPart
    {
        /// <summary>
        /// Raw Content-Type value, including any parameters such as charset; it is empty when the
        /// part declared none.
        /// </summary>
        public string ContentType { get; set; }
        public string Content { get; set; }
        public string Encoding { get; set; }
        /// <summary>
        /// Set by a case-insensitive search for "text/html" in ContentType. The spam ratio checks,
        /// the HTML link and form checks, and the LLM text gathering all branch on this flag.
        /// </summary>
        public bool IsHtml { get; set; }

        public EmailBodyPart()
        {
            ContentType = string.Empty;
            Content = string.Empty;
            Encoding = string.Empty;
        }
    }

    /// <summary>
    /// SPF, DKIM and DMARC outcomes read from an authentication header. Each Pass flag is true only
    /// when the matching "=pass" token was found. The Result strings stay empty when no
    /// authentication header exists at all, and they become "none" when a header exists but lacks
    /// that mechanism's token.
    /// </summary>
    public class EmailAuthResult
    {
        public bool SpfPass { get; set; }
        public bool DkimPass { get; set; }
        public bool DmarcPass { get; set; }
        public string SpfResult { get; set; }
        public string DkimResult { get; set; }
        public string DmarcResult { get; set; }

        public EmailAuthResult()
        {
            SpfResult = string.Empty;
            DkimResult = string.Empty;
            DmarcResult = string.Empty;
        }
    }

    /// <summary>
    /// One reason that raised the phishing score. Weight is the amount added for it, and a weight
    /// of zero marks a purely informational entry such as the LLM note.
    /// </summary>
    public class PhishingIndicator
    {
        public string Type { get; set; }
        public string Description { get; set; }
        public double Weight { get; set; }

        public PhishingIndicator(string type, string description, double weight)
        {
            Type = type;
            Description = description;
            Weight = weight;
        }
    }

    /// <summary>
    /// Shared output of Analyze and the working state for every parsing and scoring step. The
    /// constructor gives every collection and string a non-null starting value, so later steps can
    /// append to lists and compare strings without null checks.
    /// </summary>
    public class EmailAnalysisResult
    {
        public EmailHeader Headers { get; set; }
        public List<EmailBodyPart> BodyParts { get; set; }
        public List<EmailAttachment> Attachments { get; set; }
        public EmailAuthResult Authentication { get; set; }
        /// <summary>
        /// Unbounded sum of spam signals. IsSpam is true when it is at least 5.0.
        /// </summary>
        public double SpamScore { get; set; }
        public bool IsSpam { get; set; }
        public bool IsPhishing { get; set; }
        /// <summary>
        /// Phishing total capped at 10.0. IsPhishing is decided from the uncapped total, which
        /// gives the same answer because the 5.0 threshold lies below the cap.
        /// </summary>
        public double PhishingScore { get; set; }
        public List<PhishingIndicator> PhishingIndicators { get; set; }
        /// <summary>
        /// Distinct http and https URLs found anywhere in the raw message, including headers and
        /// still-encoded parts.
        /// </summary>
        public List<string> ExtractedUrls { get; set; }
        /// <summary>
        /// For a bare address with no angle brackets, both sender fields hold the same address, so
        /// the impersonation check in the spam score cannot fire.
        /// </summary>
        public string SenderDisplayName { get; set; }
        public string SenderAddress { get; set; }

        public EmailAnalysisResult()
        {
            Headers = new EmailHeader();
            BodyParts = new List<EmailBodyPart>();
            Attachments = new List<EmailAttachment>();
            Authentication = new EmailAuthResult();
            PhishingIndicators = new List<PhishingIndicator>();
            ExtractedUrls = new List<string>();
            SenderDisplayName = string.Empty;
            SenderAddress = string.Empty;
        }
    }

    /// <summary>
    /// Stateless once constructed. The lookup tables and regexes are built a single time and then
    /// only read, and each Analyze call works on its own fresh result object.
    /// </summary>
    public class EmailAnalyzer
    {
        /// <summary>
        /// Spam phrase to weight. Each phrase adds its weight at most once per message, however
        /// many times it appears.
        /// </summary>
        private readonly Dictionary<string, double> _spamKeywords;
        /// <summary>
        /// File extensions, each with a leading dot, that mark an attachment as dangerous. They are
        /// compared against the lowercased output of Path.GetExtension.
        /// </summary>
        private readonly HashSet<string> _dangerousAttachments;
        /// <summary>
        /// Phrases that add a flat 0.5 to the spam score. Only the first phrase found counts.
        /// </summary>
        private readonly HashSet<string> _urgencyWords;
        /// <summary>
        /// Matches http or https followed by any run of characters other than whitespace, quotes or
        /// angle brackets. Trailing punctuation is trimmed later in ExtractUrls.
        /// </summary>
        private readonly Regex _urlRegex;
        /// <summary>
        /// Loose address pattern used only when the From value has no "name &lt;address&gt;" form.
        /// It takes the first address-like run in the text.
        /// </summary>
        private readonly Regex _emailRegex;
        private readonly double _spamThreshold;

        public EmailAnalyzer()
        {
            // Compared with >= in Analyze, so a score of exactly 5.0 counts as spam.
            _spamThreshold = 5.0;
            // Case-insensitive comparers make lookups ignore case. CalculateSpamScore, however,
            // matches by substring search on lowercased text rather than by lookup.
            _spamKeywords = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            _dangerousAttachments = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _urgencyWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _urlRegex = new Regex(@"https?://[^\s""'<>]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            _emailRegex = new Regex(@"[\w.+-]+@[\w-]+\.[\w.]+", RegexOptions.Compiled);

            InitializeSpamKeywords();
            InitializeDangerousAttachments();
            InitializeUrgencyWords();
        }

        /// <summary>
        /// Fills the keyword table. Phrases are matched as plain substrings, so short entries also
        /// fire inside longer words or phrases. For example "pills" matches text that also triggers
        /// "diet pills", and both weights are added.
        /// </summary>
        private void InitializeSpamKeywords()
        {
            // Pharmaceutical
            _spamKeywords["viagra"] = 3.0;
            _spamKeywords["cialis"] = 3.0;
            _spamKeywords["pharmacy"] = 2.5;
            _spamKeywords["prescription"] = 1.5;
            _spamKeywords["medication"] = 1.5;
            _spamKeywords["pills"] = 2.0;

            // Lottery / prize scams
            _spamKeywords["winner"] = 2.5;
            _spamKeywords["congratulations"] = 2.0;
            _spamKeywords["lottery"] = 3.0;
            _spamKeywords["jackpot"] = 3.0;
            _spamKeywords["prize"] = 2.0;
            _spamKeywords["million dollars"] = 3.0;
            _spamKeywords["billion"] = 2.0;

            // Inheritance scams
            _spamKeywords["inheritance"] = 3.0;
            _spamKeywords["beneficiary"] = 2.5;
            _spamKeywords["unclaimed"] = 2.5;
            _spamKeywords["nigerian prince"] = 5.0;

            // Money transfer scams
            _spamKeywords["wire transfer"] = 2.5;
            _spamKeywords["western union"] = 2.5;
            _spamKeywords["moneygram"] = 2.5;
            _spamKeywords["bitcoin payment"] = 2.0;
            _spamKeywords["crypto wallet"] = 2.0;

            // Urgency
            _spamKeywords["free gift"] = 2.5;
            _spamKeywords["free trial"] = 1.5;
            _spamKeywords["limited time"] = 1.5;
            _spamKeywords["act now"] = 2.0;
            _spamKeywords["urgent"] = 1.5;
            _spamKeywords["immediate action"] = 2.0;
            _spamKeywords["click here"] = 1.5;
            _spamKeywords["click below"] = 1.5;

            // Account verification
            _spamKeywords["verify your account"] = 2.5;
            _spamKeywords["confirm your identity"] = 2.5;
            _spamKeywords["update your payment"] = 2.5;
            _spamKeywords["update your information"] = 2.0;
            _spamKeywords["suspended"] = 2.0;
            _spamKeywords["terminated"] = 2.0;
            _spamKeywords["deactivated"] = 2.0;

            // Security
            _spamKeywords["unauthorized"] = 1.5;
            _spamKeywords["unusual activity"] = 2.0;
            _spamKeywords["suspicious activity"] = 2.0;
            _spamKeywords["security alert"] = 1.5;
            _spamKeywords["account compromised"] = 2.5;
            _spamKeywords["password expired"] = 2.0;
            _spamKeywords["reset your password"] = 1.5;

            // Bulk mail indicators
            _spamKeywords["unsubscribe"] = 0.5;
            _spamKeywords["opt out"] = 0.5;
            _spamKeywords["bulk mail"] = 1.5;
            _spamKeywords["mass email"] = 1.5;
            _spamKeywords["dear customer"] = 1.5;
            _spamKeywords["dear user"] = 1.5;
            _spamKeywords["dear member"] = 1.5;
            _spamKeywords["valued customer"] = 1.5;

            // Weight loss / health
            _spamKeywords["weight loss"] = 2.5;
            _spamKeywords["diet pills"] = 2.5;
            _spamKeywords["lose weight"] = 2.0;
            _spamKeywords["fat burner"] = 2.5;

            // Financial
            _spamKeywords["make money"] = 2.5;
            _spamKeywords["work from home"] = 2.0;
            _spamKeywords["earn money"] = 2.0;
            _spamKeywords["get rich"] = 3.0;
            _spamKeywords["financial freedom"] = 2.0;
            _spamKeywords["no credit check"] = 2.5;
            _spamKeywords["guaranteed approval"] = 2.5;
            _spamKeywords["pre-approved"] = 1.5;
            _spamKeywords["credit score"] = 1.0;
            _spamKeywords["debt consolidation"] = 1.5;
            _spamKeywords["mortgage rates"] = 1.0;
            _spamKeywords["insurance quote"] = 1.0;

            // Promotional
            _spamKeywords["cheap"] = 1.0;
            _spamKeywords["discount"] = 0.8;
            _spamKeywords["lowest price"] = 1.5;
            _spamKeywords["best price"] = 1.0;
            _spamKeywords["save big"] = 1.5;
            _spamKeywords["deal of the day"] = 1.0;
            _spamKeywords["exclusive offer"] = 1.5;
            _spamKeywords["special promotion"] = 1.5;
            _spamKeywords["risk-free"] = 2.0;
            _spamKeywords["money back guarantee"] = 1.5;
            _spamKeywords["no obligation"] = 1.5;
            _spamKeywords["100% free"] = 2.0;
            _spamKeywords["100% satisfaction"] = 1.5;

            // Action words
            _spamKeywords["order now"] = 1.5;
            _spamKeywords["buy now"] = 1.0;
            _spamKeywords["call now"] = 1.5;
            _spamKeywords["apply now"] = 1.0;
            _spamKeywords["sign up free"] = 1.0;
            _spamKeywords["enlargement"] = 3.0;
            _spamKeywords["enhancement"] = 2.0;

            // Generic salutations
            _spamKeywords["dear sir"] = 1.0;
            _spamKeywords["dear madam"] = 1.0;
            _spamKeywords["dear friend"] = 1.0;
            _spamKeywords["to whom it may concern"] = 1.0;

            // Miscellaneous
            _spamKeywords["offshore"] = 2.0;
            _spamKeywords["tax haven"] = 2.5;
            _spamKeywords["secret"] = 1.0;
            _spamKeywords["confidential"] = 1.0;
            _spamKeywords["invoice attached"] = 1.5;
            _spamKeywords["payment receipt"] = 1.5;
            _spamKeywords["shipping notification"] = 1.0;
            _spamKeywords["delivery failed"] = 1.5;
            _spamKeywords["tracking number"] = 1.0;
            _spamKeywords["legal notice"] = 1.5;
            _spamKeywords["court notice"] = 2.0;
            _spamKeywords["subpoena"] = 2.0;
            _spamKeywords["tax refund"] = 2.5;
            // Substring matching means this short entry also fires wherever these three letters
            // appear inside any longer word.
            _spamKeywords["irs"] = 1.5;
            _spamKeywords["social security"] = 1.5;
            _spamKeywords["donation"] = 1.0;
            _spamKeywords["charity"] = 1.0;
            _spamKeywords["humanitarian"] = 1.0;
            _spamKeywords["webcam"] = 2.5;
            _spamKeywords["dating"] = 1.5;
            _spamKeywords["singles"] = 1.5;
            _spamKeywords["casino"] = 2.5;
            _spamKeywords["poker"] = 2.0;
            _spamKeywords["blackjack"] = 2.0;
            _spamKeywords["slots"] = 2.0;
            _spamKeywords["betting"] = 2.0;
        }

        /// <summary>
        /// Path.GetExtension returns only the last extension, so a name such as "report.pdf.exe"
        /// yields ".exe" and is flagged.
        /// </summary>
        private void InitializeDangerousAttachments()
        {
            _dangerousAttachments.Add(".exe");
            _dangerousAttachments.Add(".bat");
            _dangerousAttachments.Add(".cmd");
            _dangerousAttachments.Add(".com");
            _dangerousAttachments.Add(".scr");
            _dangerousAttachments.Add(".pif");
            _dangerousAttachments.Add(".vbs");
            _dangerousAttachments.Add(".vbe");
            _dangerousAttachments.Add(".js");
            _dangerousAttachments.Add(".jse");
            _dangerousAttachments.Add(".wsf");
            _dangerousAttachments.Add(".wsh");
            _dangerousAttachments.Add(".ps1");
            _dangerousAttachments.Add(".hta");
            _dangerousAttachments.Add(".cpl");
            _dangerousAttachments.Add(".msi");
            _dangerousAttachments.Add(".dll");
            _dangerousAttachments.Add(".iso");
            _dangerousAttachments.Add(".img");
            _dangerousAttachments.Add(".lnk");
            _dangerousAttachments.Add(".reg");
            _dangerousAttachments.Add(".inf");
        }

        /// <summary>
        /// Matched as substrings of the lowercased subject and body. "urgent" is also in the
        /// keyword table, so a message containing it gets both that keyword weight and the 0.5
        /// urgency bonus.
        /// </summary>
        private void InitializeUrgencyWords()
        {
            _urgencyWords.Add("urgent");
            _urgencyWords.Add("immediately");
            _urgencyWords.Add("asap");
            _urgencyWords.Add("right away");
            _urgencyWords.Add("time-sensitive");
            _urgencyWords.Add("expires today");
            _urgencyWords.Add("final notice");
            _urgencyWords.Add("last chance");
            _urgencyWords.Add("deadline");
            _urgencyWords.Add("expiring");
            _urgencyWords.Add("act fast");
            _urgencyWords.Add("don't delay");
            _urgencyWords.Add("hurry");
            _urgencyWords.Add("limited availability");
            _urgencyWords.Add("only today");
            _urgencyWords.Add("24 hours");
            _urgencyWords.Add("48 hours");
        }

        /// <summary>
        /// Null or empty input returns the default result: no parts, zero scores, and
        /// authentication strings left empty.
        /// </summary>
        public EmailAnalysisResult Analyze(string rawEmail)
        {
            var result = new EmailAnalysisResult();

            if (string.IsNullOrEmpty(rawEmail))
                return result;

            // Headers must be parsed before the body, because ParseBody reads Headers.ContentType
            // to choose between multipart and single-part handling.
            ParseHeaders(rawEmail, result);
            ParseBody(rawEmail, result);
            // Runs after parsing because it reads the stored Authentication-Results header. It
            // must run before scoring, which adds penalties for every mechanism that did not pass.
            CheckAuthentication(result);

            result.SpamScore = CalculateSpamScore(result);
            result.IsSpam = result.SpamScore >= _spamThreshold;

            // Runs after the spam score is fixed. Its indicators and score never change SpamScore
            // or IsSpam.
            DetectPhishing(result);

            // Annotates the result with an LLM-generation signal; does not modify
            // IsPhishing or IsSpam.
            AnnotateWithLlmScore(result);

            // Scans the full raw text, not just the decoded body parts, so URLs in headers and in
            // encoded sections are included as written.
            result.ExtractedUrls = ExtractUrls(rawEmail);

            return result;
        }

        /// <summary>
        /// Runs the LLM adversary over the concatenated plain-text body and, when the verdict is
        /// <see cref="LlmVerdict.LikelyLlm"/>, appends a phishing indicator with weight zero.
        /// Does not influence IsPhishing/IsSpam/PhishingScore.
        /// </summary>
        private static void AnnotateWithLlmScore(EmailAnalysisResult result)
        {
            // The empty catch discards any exception from gathering text or scoring, so a failure
            // here leaves the result exactly as the earlier steps built it.
            try
            {
                if (result?.BodyParts == null || result.BodyParts.Count == 0) return;
                var sb = new System.Text.StringBuilder();
                // The length check runs before each part is appended, so the text stops growing
                // once it reaches 4000 characters. One long part can still push it past that. For
                // example, parts of 3000 and 2500 characters give 5502 characters including
                // newlines, and a third part would be skipped.
                for (int i = 0; i < result.BodyParts.Count && sb.Length < 4000; i++)
                {
                    var part = result.BodyParts[i];
                    // HTML parts are left out, so only plain-text parts are scored. A message with
                    // nothing but HTML returns early at the empty check below.
                    if (part?.Content == null || part.IsHtml) continue;
                    sb.Append(part.Content).Append('\n');
                }
                if (sb.Length == 0) return;

                var llm = LlmAdversary.Score(sb.ToString(), LlmContext.EmailBody);
                if (llm.Verdict == LlmVerdict.LikelyLlm)
                {
                    if (result.PhishingIndicators != null)
                    {
                        // Weight zero keeps this entry out of any sum. PhishingScore has already
                        // been set by DetectPhishing and is not recalculated.
                        result.PhishingIndicators.Add(new PhishingIndicator(
                            "LLM-Generated Text",
                            "Body text has statistical fingerprint of LLM-generated content (score " +
                            llm.Score.ToString("F2") + "). Observational; does not affect phishing verdict.",
                            0));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads only the text before the first blank line, trying CRLF first and then LF. A
        /// message with no blank line gets no headers and no sender fields.
        /// </summary>
        private void ParseHeaders(string rawEmail, EmailAnalysisResult result)
        {
            // Split headers from body at the first blank line
            int headerEnd = rawEmail.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (headerEnd < 0)
                headerEnd = rawEmail.IndexOf("\n\n", StringComparison.Ordinal);

            if (headerEnd < 0)
                return;

            string headerSection = rawEmail.Substring(0, headerEnd);

            // Normalize line endings
            string[] lines = headerSection.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

            string currentHeaderName = string.Empty;
            var currentHeaderValue = new StringBuilder();

            // Accumulates each header across its folded lines and stores it only when the next
            // header begins or the loop ends, so continuation lines are joined into one value
            // separated by single spaces.
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];

                // Continuation of previous header (starts with whitespace)
                if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t'))
                {
                    currentHeaderValue.Append(" " + line.Trim());
                    continue;
                }

                // Store previous header
                if (!string.IsNullOrEmpty(currentHeaderName))
                {
                    StoreHeader(result.Headers, currentHeaderName, currentHeaderValue.ToString());
                }

                // Parse new header
                int colonIndex = line.IndexOf(':');
                // A colon at index 0 or no colon at all leaves the current header name unchanged,
                // so such a line starts no new header.
                if (colonIndex > 0)
                {
                    currentHeaderName = line.Substring(0, colonIndex).Trim();
                    // Only the first colon splits the line, so values containing colons, such as
                    // times in a Date header, stay intact.
                    currentHeaderValue = new StringBuilder(line.Substring(colonIndex + 1).Trim());
                }
            }

            // Store last header
            if (!string.IsNullOrEmpty(currentHeaderName))
            {
                StoreHeader(result.Headers, currentHeaderName, currentHeaderValue.ToString());
            }

            // Parse sender info
            ParseSenderInfo(result);
        }

        /// <summary>
        /// Every header goes into AllHeaders under its original spelling, and repeated names keep
        /// the last value there. The switch lowercases the name, so "FROM" and "from" both fill the
        /// From field. Received is the only header that keeps every occurrence, appended in message
        /// order.
        /// </summary>
        private void StoreHeader(EmailHeader headers, string key, string value)
        {
            headers.AllHeaders[key] = value;

            switch (key.ToLowerInvariant())
            {
                case "from":
                    headers.From = value;
                    break;
                case "to":
                    headers.To = value;
                    break;
                case "subject":
                    headers.Subject = value;
                    break;
                case "return-path":
                    headers.ReturnPath = value;
                    break;
                case "message-id":
                    headers.MessageId = value;
                    break;
                case "date":
                    headers.Date = value;
                    break;
                case "content-type":
                    headers.ContentType = value;
                    break;
                case "mime-version":
                    headers.MimeVersion = value;
                    break;
                case "received":
                    headers.Received.Add(value);
                    break;
            }
        }

        /// <summary>
        /// Fills SenderDisplayName and SenderAddress from the From header. Both stay empty when
        /// From is missing or contains no recognizable address.
        /// </summary>
        private void ParseSenderInfo(EmailAnalysisResult result)
        {
            string from = result.Headers.From;
            if (string.IsNullOrEmpty(from))
                return;

            // Parse "Display Name <address>"
            var match = Regex.Match(from, @"""?([^""<]+)""?\s*<([^>]+)>");
            if (match.Success)
            {
                result.SenderDisplayName = match.Groups[1].Value.Trim().Trim('"');
                result.SenderAddress = match.Groups[2].Value.Trim();
            }
            else
            {
                // Just an email address
                var emailMatch = _emailRegex.Match(from);
                if (emailMatch.Success)
                {
                    result.SenderAddress = emailMatch.Value;
                    result.SenderDisplayName = emailMatch.Value;
                }
            }
        }

        /// <summary>
        /// Finds the body start by the same blank-line search as ParseHeaders, skipping the
        /// separator by 4 characters for CRLF or 2 for LF. Without a blank line the whole raw text
        /// becomes the body.
        /// </summary>
        private void ParseBody(string rawEmail, EmailAnalysisResult result)
        {
            // Find the blank line separating headers from body
            int bodyStart = rawEmail.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (bodyStart >= 0)
            {
                bodyStart += 4;
            }
            else
            {
                bodyStart = rawEmail.IndexOf("\n\n", StringComparison.Ordinal);
                if (bodyStart >= 0)
                    bodyStart += 2;
                else
                    bodyStart = 0;
            }

            // A message that ends right at the blank line has no body parts.
            if (bodyStart >= rawEmail.Length)
                return;

            string body = rawEmail.Substring(bodyStart);
            string contentType = result.Headers.ContentType;

            // A multipart type whose boundary cannot be extracted falls through and is stored as
            // one single-part body.
            if (contentType.IndexOf("multipart/", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string boundary = ExtractBoundary(contentType);
                if (!string.IsNullOrEmpty(boundary))
                {
                    ParseMimeParts(body, boundary, result);
                    return;
                }
            }

            // Single-part message
            var part = new EmailBodyPart
            {
                ContentType = contentType,
                Content = body,
                IsHtml = contentType.IndexOf("text/html", StringComparison.OrdinalIgnoreCase) >= 0
            };
            result.BodyParts.Add(part);
        }

        private string ExtractBoundary(string contentType)
        {
            // Captures the boundary up to a quote, semicolon or whitespace. For example,
            // boundary="abc123"; charset=x yields abc123.
            var match = Regex.Match(contentType, @"boundary\s*=\s*""?([^"";\s]+)""?", RegexOptions.IgnoreCase);
            if (match.Success)
                return match.Groups[1].Value;
            return string.Empty;
        }

        /// <summary>
        /// Splits on "--" plus the boundary. The text before the first delimiter becomes a piece of
        /// its own, and the closing "--boundary--" leaves a piece starting with "--", which is
        /// skipped. Nested multiparts recurse with their own boundary and add into the same result
        /// lists, so the tree is flattened into BodyParts and Attachments.
        /// </summary>
        private void ParseMimeParts(string body, string boundary, EmailAnalysisResult result)
        {
            string delimiter = "--" + boundary;

            // Split on boundary
            string[] parts = body.Split(new string[] { delimiter }, StringSplitOptions.None);

            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim();

                // Trimming removes the line break after each delimiter, so part headers start at
                // index 0.
                if (string.IsNullOrEmpty(part) || part.StartsWith("--"))
                    continue;

                // Split part headers from content
                int headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd < 0)
                    headerEnd = part.IndexOf("\n\n", StringComparison.Ordinal);

                // Pieces without a header/content blank line are skipped, which also drops a
                // preamble that has no blank line in it.
                if (headerEnd < 0)
                    continue;

                string partHeaderSection = part.Substring(0, headerEnd);
                // The character at headerEnd shows which separator matched. It is '\n' only when
                // the LF form "\n\n" was found, so 2 is skipped; otherwise it is '\r' from
                // "\r\n\r\n", so 4 is skipped.
                int contentStart = headerEnd + (part[headerEnd] == '\n' ? 2 : 4);
                string partContent = contentStart < part.Length ? part.Substring(contentStart) : string.Empty;

                // Parse part content type
                string partContentType = ExtractHeaderValue(partHeaderSection, "Content-Type");
                string partDisposition = ExtractHeaderValue(partHeaderSection, "Content-Disposition");
                string partEncoding = ExtractHeaderValue(partHeaderSection, "Content-Transfer-Encoding");

                // Check if this is an attachment
                if (partDisposition.IndexOf("attachment", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Size is the character length of the content as written in the message,
                    // before any transfer decoding.
                    string fileName = ExtractFileName(partDisposition, partContentType);
                    var attachment = new EmailAttachment
                    {
                        FileName = fileName,
                        ContentType = partContentType,
                        Encoding = partEncoding,
                        Size = partContent.Length
                    };

                    // Check dangerous extensions
                    string ext = Path.GetExtension(fileName).ToLowerInvariant();
                    attachment.IsDangerous = _dangerousAttachments.Contains(ext);

                    result.Attachments.Add(attachment);
                }
                else if (partContentType.IndexOf("multipart/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Nested multipart
                    string nestedBoundary = ExtractBoundary(partContentType);
                    if (!string.IsNullOrEmpty(nestedBoundary))
                    {
                        ParseMimeParts(partContent, nestedBoundary, result);
                    }
                }
                else
                {
                    // Body part
                    var bodyPart = new EmailBodyPart
                    {
                        ContentType = partContentType,
                        Content = partContent,
                        Encoding = partEncoding,
                        IsHtml = partContentType.IndexOf("text/html", StringComparison.OrdinalIgnoreCase) >= 0
                    };
                    result.BodyParts.Add(bodyPart);
                }
            }
        }

        /// <summary>
        /// The lazy capture ends at the first line break not followed by a space or tab, or at the
        /// end of the text, so folded continuation lines stay inside the value. Singleline lets the
        /// capture cross those folds. Missing headers return an empty string rather than null.
        /// </summary>
        private string ExtractHeaderValue(string headers, string headerName)
        {
            string pattern = headerName + @"\s*:\s*(.+?)(?:\r?\n(?![ \t])|$)";
            var match = Regex.Match(headers, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (match.Success)
                return match.Groups[1].Value.Trim();
            return string.Empty;
        }

        /// <summary>
        /// Tries the disposition's filename parameter first and falls back to the Content-Type name
        /// parameter. Quotes, semicolons and line breaks end the captured name.
        /// </summary>
        private string ExtractFileName(string contentDisposition, string contentType)
        {
            // From Content-Disposition: filename="xxx"
            var match = Regex.Match(contentDisposition, @"filename\s*=\s*""?([^"";\r\n]+)""?", RegexOptions.IgnoreCase);
            if (match.Success)
                return match.Groups[1].Value.Trim();

            // From Content-Type: name="xxx"
            match = Regex.Match(contentType, @"name\s*=\s*""?([^"";\r\n]+)""?", RegexOptions.IgnoreCase);
            if (match.Success)
                return match.Groups[1].Value.Trim();

            return string.Empty;
        }

        /// <summary>
        /// Reads Authentication-Results and, only when that is absent or empty,
        /// ARC-Authentication-Results. Each mechanism is matched by substring in a fixed priority
        /// order, so a header listing both "spf=pass" and "spf=fail" records a pass.
        /// </summary>
        private void CheckAuthentication(EmailAnalysisResult result)
        {
            string authResults;
            result.Headers.AllHeaders.TryGetValue("Authentication-Results", out authResults);

            if (string.IsNullOrEmpty(authResults))
            {
                result.Headers.AllHeaders.TryGetValue("ARC-Authentication-Results", out authResults);
            }

            // Without either header every Pass flag stays false and every Result string stays
            // empty. The spam score still adds the three not-passed penalties, but no SPF-fail
            // penalty.
            if (string.IsNullOrEmpty(authResults))
                return;

            // Parse SPF
            if (authResults.IndexOf("spf=pass", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result.Authentication.SpfPass = true;
                result.Authentication.SpfResult = "pass";
            }
            else if (authResults.IndexOf("spf=fail", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result.Authentication.SpfResult = "fail";
            }
            else if (authResults.IndexOf("spf=softfail", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result.Authentication.SpfResult = "softfail";
            }
            else if (authResults.IndexOf("spf=neutral", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result.Authentication.SpfResult = "neutral";
            }
            else
            {
                result.Authentication.SpfResult = "none";
            }

            // Parse DKIM
            if (authResults.IndexOf("dkim=pass", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result.Authentication.DkimPass = true;
                result.Authentication.DkimResult = "pass";
            }
            else if (authResults.IndexOf("dkim=fail", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result.Authentication.DkimResult = "fail";
            }
            else
            {
                result.Authentication.DkimResult = "none";
            }

            // Parse DMARC
            if (authResults.IndexOf("dmarc=pass", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result.Authentication.DmarcPass = true;
                result.Authentication.DmarcResult = "pass";
            }
            else if (authResults.IndexOf("dmarc=fail", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result.Authentication.DmarcResult = "fail";
            }
            else
            {
                result.Authentication.DmarcResult = "none";
            }
        }

        /// <summary>
        /// Public so callers can score an already filled result. It reads the subject, body parts,
        /// authentication, attachments and sender fields, and never writes to the result.
        /// </summary>
        public double CalculateSpamScore(EmailAnalysisResult result)
        {
            double score = 0.0;
            // Joins the subject and every body part's raw content, HTML included, with spaces.
            // Keyword and urgency phrases can therefore match inside markup or attribute text.
            string combinedText = result.Headers.Subject + " ";

            for (int i = 0; i < result.BodyParts.Count; i++)
            {
                combinedText += result.BodyParts[i].Content + " ";
            }

            string lowerCombined = combinedText.ToLowerInvariant();

            // Keyword scoring
            foreach (var keyword in _spamKeywords)
            {
                if (lowerCombined.Contains(keyword.Key.ToLowerInvariant()))
                {
                    score += keyword.Value;
                }
            }

            // Factor in authentication results
            if (!result.Authentication.SpfPass) score += 1.5;
            if (!result.Authentication.DkimPass) score += 1.0;
            if (!result.Authentication.DmarcPass) score += 1.0;

            // SPF explicit fail is a strong signal
            if (result.Authentication.SpfResult == "fail") score += 2.0;

            // Check for suspicious subject patterns
            string subj = result.Headers.Subject;
            if (!string.IsNullOrEmpty(subj))
            {
                // Mostly uppercase subject
                int upperCount = 0;
                for (int i = 0; i < subj.Length; i++)
                {
                    if (char.IsUpper(subj[i])) upperCount++;
                }
                // Counts uppercase letters against the full length, spaces and punctuation
                // included. For "WIN NOW!!!", 6 of 10 characters are uppercase; 0.6 exceeds 0.5,
                // so 1.5 is added, and the "!!!" check below adds 1.0 more.
                if (subj.Length > 0 && (double)upperCount / subj.Length > 0.5)
                    score += 1.5;

                // Excessive punctuation
                if (subj.Contains("!!!") || subj.Contains("$$$") || subj.Contains("***"))
                    score += 1.0;

                // Fake reply/forward
                if ((subj.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ||
                     subj.StartsWith("Fwd:", StringComparison.OrdinalIgnoreCase)) &&
                    !result.Headers.AllHeaders.ContainsKey("References") &&
                    !result.Headers.AllHeaders.ContainsKey("In-Reply-To"))
                {
                    score += 1.5;
                }
            }

            // HTML-only email heuristic
            int htmlParts = 0;
            int textParts = 0;
            int htmlContentLen = 0;

            for (int i = 0; i < result.BodyParts.Count; i++)
            {
                if (result.BodyParts[i].IsHtml)
                {
                    htmlParts++;
                    htmlContentLen += result.BodyParts[i].Content.Length;
                }
                else
                {
                    textParts++;
                }
            }

            // Applies when every body part is HTML. A message with no body parts adds nothing.
            if (htmlParts > 0 && textParts == 0)
                score += 0.5;

            // High HTML to text ratio
            int totalTextLen = 0;
            for (int i = 0; i < result.BodyParts.Count; i++)
            {
                if (!result.BodyParts[i].IsHtml)
                    totalTextLen += result.BodyParts[i].Content.Length;
            }
            // Needs both HTML and plain text to be present, so it never overlaps the HTML-only
            // bonus. With 1900 HTML characters and 100 plain, the ratio is exactly 0.95 and adds
            // nothing; with 50 plain, 1900/1950 is about 0.974 and adds 0.5.
            if (htmlContentLen > 0 && totalTextLen > 0 &&
                (double)htmlContentLen / (htmlContentLen + totalTextLen) > 0.95)
            {
                score += 0.5;
            }

            // Dangerous attachments
            for (int i = 0; i < result.Attachments.Count; i++)
            {
                // Each dangerous attachment adds 3.0, so two such files alone exceed the spam
                // threshold.
                if (result.Attachments[i].IsDangerous)
                    score += 3.0;
            }

            // Urgency words
            foreach (string urgency in _urgencyWords)
            {
                if (lowerCombined.Contains(urgency.ToLowerInvariant()))
                {
                    score += 0.5;
                    break; // Only count once
                }
            }

            // Sender display name impersonation
            if (!string.IsNullOrEmpty(result.SenderDisplayName) &&
                !string.IsNullOrEmpty(result.SenderAddress))
            {
                // An "@" in the display name that differs from the real address looks like a name
                // posing as another address. It adds 2.0.
                if (result.SenderDisplayName.Contains("@") &&
                    !result.SenderDisplayName.Equals(result.SenderAddress, StringComparison.OrdinalIgnoreCase))
                {
                    score += 2.0;
                }
            }

            return score;
        }

        /// <summary>
        /// Sums weighted phishing signals and records one indicator per signal. Brand spoofing
        /// counts at most once, while URL mismatches, form and password checks, and dangerous
        /// attachments can count once per link, HTML part or file. For example, a brand
        /// display-name spoof (3.0) plus an SPF fail (2.0) reaches exactly 5.0 and sets IsPhishing.
        /// </summary>
        private void DetectPhishing(EmailAnalysisResult result)
        {
            double phishingScore = 0.0;

            // Display name spoofing: display name contains a known brand but sender address does not
            if (!string.IsNullOrEmpty(result.SenderDisplayName) && !string.IsNullOrEmpty(result.SenderAddress))
            {
                string displayLower = result.SenderDisplayName.ToLowerInvariant();
                string senderLower = result.SenderAddress.ToLowerInvariant();

                // Each name is matched as a lowercase substring, so short entries also fire when
                // they appear inside longer words in the display name.
                string[] brands = { "paypal", "apple", "microsoft", "google", "amazon", "facebook",
                    "netflix", "bank", "wells fargo", "chase", "citibank", "usps", "fedex", "dhl", "ups" };

                for (int i = 0; i < brands.Length; i++)
                {
                    if (displayLower.Contains(brands[i]) && !senderLower.Contains(brands[i]))
                    {
                        phishingScore += 3.0;
                        result.PhishingIndicators.Add(new PhishingIndicator(
                            "Display Name Spoofing",
                            "Display name contains '" + brands[i] + "' but sender address does not match",
                            3.0));
                        // Stops at the first brand found, so one display name adds at most 3.0.
                        break;
                    }
                }
            }

            // Return-Path != From mismatch
            if (!string.IsNullOrEmpty(result.Headers.ReturnPath) && !string.IsNullOrEmpty(result.SenderAddress))
            {
                // Compares full domains, so a bounce address on a subdomain of the From domain
                // still counts as a mismatch. For example, "mail.example.com" differs from
                // "example.com".
                string returnPathDomain = ExtractDomainFromEmail(result.Headers.ReturnPath);
                string fromDomain = ExtractDomainFromEmail(result.SenderAddress);

                if (!string.IsNullOrEmpty(returnPathDomain) && !string.IsNullOrEmpty(fromDomain) &&
                    !returnPathDomain.Equals(fromDomain, StringComparison.OrdinalIgnoreCase))
                {
                    phishingScore += 2.0;
                    result.PhishingIndicators.Add(new PhishingIndicator(
                        "Return Path Mismatch",
                        "Return-Path domain differs from sender domain",
                        2.0));
                }
            }

            // Check HTML body parts
            for (int p = 0; p < result.BodyParts.Count; p++)
            {
                if (!result.BodyParts[p].IsHtml) continue;

                string html = result.BodyParts[p].Content;

                // Link text shows one domain but points to another
                var linkMatches = Regex.Matches(html, @"<a[^>]+href\s*=\s*[""']([^""']+)[""'][^>]*>([^<]+)</a>",
                    RegexOptions.IgnoreCase);

                for (int i = 0; i < linkMatches.Count; i++)
                {
                    string href = linkMatches[i].Groups[1].Value;
                    string linkText = linkMatches[i].Groups[2].Value.Trim();

                    // Check if link text looks like a URL
                    if (linkText.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        string hrefDomain = ExtractDomainFromUrl(href);
                        string textDomain = ExtractDomainFromUrl(linkText);

                        if (!string.IsNullOrEmpty(hrefDomain) && !string.IsNullOrEmpty(textDomain) &&
                            !hrefDomain.Equals(textDomain, StringComparison.OrdinalIgnoreCase))
                        {
                            phishingScore += 3.0;
                            result.PhishingIndicators.Add(new PhishingIndicator(
                                "URL Mismatch",
                                "Link text shows '" + textDomain + "' but points to '" + hrefDomain + "'",
                                3.0));
                        }
                    }
                }

                // Form submission to external URL
                if (Regex.IsMatch(html, @"<form[^>]+action\s*=\s*[""']https?://", RegexOptions.IgnoreCase))
                {
                    phishingScore += 2.5;
                    result.PhishingIndicators.Add(new PhishingIndicator(
                        "External Form",
                        "Email contains a form that submits data to an external URL",
                        2.5));
                }

                // Password input fields
                if (Regex.IsMatch(html, @"<input[^>]+type\s*=\s*[""']password[""']", RegexOptions.IgnoreCase))
                {
                    phishingScore += 3.0;
                    result.PhishingIndicators.Add(new PhishingIndicator(
                        "Password Field",
                        "Email contains a password input field",
                        3.0));
                }
            }

            // Dangerous attachments
            for (int i = 0; i < result.Attachments.Count; i++)
            {
                // Adds 2.0 per dangerous file here, in addition to the 3.0 per file already
                // counted in the spam score.
                if (result.Attachments[i].IsDangerous)
                {
                    phishingScore += 2.0;
                    result.PhishingIndicators.Add(new PhishingIndicator(
                        "Dangerous Attachment",
                        "Email contains potentially dangerous attachment: " + result.Attachments[i].FileName,
                        2.0));
                }
            }

            // SPF fail
            if (result.Authentication.SpfResult == "fail")
            {
                phishingScore += 2.0;
                result.PhishingIndicators.Add(new PhishingIndicator(
                    "SPF Failure",
                    "Sender domain SPF check failed indicating possible spoofing",
                    2.0));
            }

            // The cap keeps PhishingScore on a 0-10 scale. The raw sum decides IsPhishing.
            result.PhishingScore = Math.Min(phishingScore, 10.0);

            // Threshold: 5.0 on 0-10 scale for IsPhishing
            result.IsPhishing = phishingScore >= 5.0;
        }

        /// <summary>
        /// Public and independent of any result; it works on any text. Duplicates are removed
        /// case-insensitively, keeping the first spelling in order of appearance.
        /// </summary>
        public List<string> ExtractUrls(string text)
        {
            var urls = new List<string>();
            if (string.IsNullOrEmpty(text))
                return urls;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var matches = _urlRegex.Matches(text);

            for (int i = 0; i < matches.Count; i++)
            {
                string url = matches[i].Value.TrimEnd('.', ',', ';', ')', ']', '>');
                if (seen.Add(url))
                {
                    urls.Add(url);
                }
            }

            return urls;
        }

        private string ExtractDomainFromEmail(string email)
        {
            if (string.IsNullOrEmpty(email))
                return string.Empty;

            email = email.Trim('<', '>', ' ');
            int atIndex = email.IndexOf('@');
            if (atIndex < 0)
                return string.Empty;

            return email.Substring(atIndex + 1).Trim().ToLowerInvariant();
        }

        private string ExtractDomainFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return string.Empty;

            // Remove protocol
            int protocolEnd = url.IndexOf("://", StringComparison.Ordinal);
            string withoutProtocol = protocolEnd >= 0 ? url.Substring(protocolEnd + 3) : url;

            // Remove path
            int pathStart = withoutProtocol.IndexOfAny(new[] { '/', '?', '#' });
            string domain = pathStart >= 0 ? withoutProtocol.Substring(0, pathStart) : withoutProtocol;

            // Remove port
            int portStart = domain.IndexOf(':');
            if (portStart >= 0)
                domain = domain.Substring(0, portStart);

            return domain.ToLowerInvariant();
        }
    }
}
