using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Quarivio.Core
{
    /// <summary>
    /// Author signature and codex constants, with a fingerprint derived from the build.
    /// </summary>
    public static class N13Signature
    {
        /// <summary>
        /// Author signature fingerprint, computed once at runtime from the assembly
        /// metadata and the codex.
        /// </summary>
        private static readonly Lazy<string> _fingerprint = new Lazy<string>(BuildFingerprint, System.Threading.LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Computed on first read and cached; concurrent first reads may each build it, but all get
        /// the same value.
        /// </summary>
        public static string Fingerprint
        {
            get { return _fingerprint.Value; }
        }

        public const string Author = "OBMEREX";

        public const string Codex = "OBMEREX::quarivio::v2.0.1";

        public const string Glyph = "[N1::3]";

        public const string Ethos = "advanced.defense.coexistence.first";

        public const string Watermark =
            "[OBMEREX][OBMEREX][OBMEREX][OBMEREX] quarivio author signature OBMEREX [OBMEREX][OBMEREX][OBMEREX][OBMEREX]";

        /// <summary>
        /// Returns the full banner: glyph + codex + ethos + fingerprint.
        /// </summary>
        public static string FullBanner
        {
            get { return Glyph + " " + Codex + " | " + Ethos + " | " + Fingerprint; }
        }

        /// <summary>
        /// Signature check: candidate must match this build's fingerprint
        /// or the codex literal.
        /// </summary>
        public static bool Verify(string candidate)
        {
            // Null or empty never verifies, so an empty fingerprint can never match.
            if (string.IsNullOrEmpty(candidate)) return false;
            // Ordinal comparison: case and culture differences make the check fail.
            return string.Equals(candidate, Fingerprint, StringComparison.Ordinal)
                || string.Equals(candidate, Codex, StringComparison.Ordinal);
        }

        /// <summary>
        /// The same assembly name and version always give the same fingerprint, so it only changes
        /// when the build version changes.
        /// </summary>
        private static string BuildFingerprint()
        {
            try
            {
                var asm = typeof(N13Signature).Assembly.GetName();
                // Missing name or version falls back to fixed text, so the input is never null.
                string raw = "OBMEREX|" + (asm?.Name ?? "Quarivio")
                           + "|" + (asm?.Version?.ToString() ?? "1.0.0.0")
                           + "|OBMEREX::quarivio::v2.0.1";

                using (SHA256 sha = SHA256.Create())
                {
                    byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    // Short hex fingerprint, stable across runs for a given build.
                    StringBuilder sb = new StringBuilder(20);
                    sb.Append("OBMEREX-");
                    // Only the first 8 hash bytes are used, giving 16 hex digits, e.g. "OBMEREX-"
                    // plus 16 characters, 25 in all.
                    for (int i = 0; i < 8; i++) sb.Append(bytes[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch
            {
                // Any failure gives a fixed value instead of throwing, so reading Fingerprint
                // never fails.
                return "OBMEREX-unknown";
            }
        }
    }
}
