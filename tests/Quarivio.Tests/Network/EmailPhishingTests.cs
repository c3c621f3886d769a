/*
 * Feeds EmailAnalyzer two raw messages and checks its verdicts. The phishing sample pairs a brand
 * display name with an unrelated sender domain. It also has a link whose visible text shows one
 * URL while its href points to another, and a double-extension executable attachment in a
 * multipart body. The ordinary sample is plain text with passing SPF, DKIM and DMARC results.
 */
using Quarivio.Core.Privacy;
using Xunit;

namespace Quarivio.Tests.Network
{
    public class EmailPhishingTests
    {
        /// <summary>
        /// The Return-Path domain differs from the From domain. The attachment is base64-encoded,
        /// so its name can only come from the MIME part headers.
        /// </summary>
        private const string Phishing =
            "From: \"PayPal Security\" <alert@secure-notice.example>\r\n" +
            "To: you@example.org\r\n" +
            "Return-Path: <bounce@bulk-mailer.example>\r\n" +
            "Subject: Your account is limited\r\n" +
            "Content-Type: multipart/mixed; boundary=\"b1\"\r\n" +
            "\r\n" +
            "--b1\r\n" +
            "Content-Type: text/html\r\n" +
            "\r\n" +
            "<p>Confirm now: <a href=\"http://secure-notice.example/login\">https://www.paypal.com/signin</a></p>\r\n" +
            "--b1\r\n" +
            "Content-Type: application/octet-stream; name=\"invoice.pdf.exe\"\r\n" +
            "Content-Disposition: attachment; filename=\"invoice.pdf.exe\"\r\n" +
            "Content-Transfer-Encoding: base64\r\n" +
            "\r\n" +
            "TVqQAAMAAAAEAAAA\r\n" +
            "--b1--\r\n";

        private const string Ordinary =
            "From: Alice <alice@example.org>\r\n" +
            "To: bob@example.org\r\n" +
            "Return-Path: <alice@example.org>\r\n" +
            "Subject: Lunch on Thursday\r\n" +
            "Authentication-Results: mx.example.org; spf=pass; dkim=pass; dmarc=pass\r\n" +
            "Content-Type: text/plain\r\n" +
            "\r\n" +
            "Hi Bob, shall we meet at noon by the station?\r\n";

        [Fact]
        public void PhishingMailIsFlaggedAndOrdinaryMailIsNot()
        {
            var analyzer = new EmailAnalyzer();

            var phish = analyzer.Analyze(Phishing);
            Assert.True(phish.IsPhishing);
            Assert.Equal("alert@secure-notice.example", phish.SenderAddress);
            // Indicators are matched by their exact type strings, so renaming an indicator type
            // breaks these checks.
            Assert.Contains(phish.PhishingIndicators, i => i.Type == "Display Name Spoofing");
            Assert.Contains(phish.PhishingIndicators, i => i.Type == "URL Mismatch");
            var attachment = Assert.Single(phish.Attachments);
            Assert.Equal("invoice.pdf.exe", attachment.FileName);
            // invoice.pdf.exe must be judged by its final extension, not by the .pdf in the
            // middle.
            Assert.True(attachment.IsDangerous);

            var ordinary = analyzer.Analyze(Ordinary);
            Assert.False(ordinary.IsPhishing);
            Assert.False(ordinary.IsSpam);
            Assert.Empty(ordinary.PhishingIndicators);
            // The subject must come back exactly as written, and the ordinary mail must produce no
            // indicators at all.
            Assert.Equal("Lunch on Thursday", ordinary.Headers.Subject);
        }
    }
}
