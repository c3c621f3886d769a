/*
 * Defines two immutable carriers for nested container analysis. ContainerMemberContent wraps a
 * member's bytes with its bounded virtual path, its depth, and the formats of its parent and of
 * itself. ContainerMemberAnalysisOutcome can be built only through Succeeded or Incomplete. Each
 * path copies the threats into a read-only list owned by the outcome and normalises the coverage
 * text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Quarivio.Models;

namespace Quarivio.Core.FileAnalysis
{
    internal sealed class ContainerMemberContent
    {
        internal byte[] Bytes { get; private set; }
        internal string VirtualPath { get; private set; }
        internal int Depth { get; private set; }
        internal ContainerFormatKind ParentFormat { get; private set; }
        internal ContainerFormatKind NestedFormat { get; private set; }

        internal ContainerMemberContent(
            byte[] bytes,
            string virtualPath,
            int depth,
            ContainerFormatKind parentFormat,
            ContainerFormatKind nestedFormat)
        {
            // Null bytes become an empty array and a negative depth becomes 0, so consumers need
            // no null or range checks.
            Bytes = bytes ?? Array.Empty<byte>();
            VirtualPath = BoundedContainerInspector.BoundVirtualPath(virtualPath);
            Depth = Math.Max(0, depth);
            ParentFormat = parentFormat;
            NestedFormat = nestedFormat;
        }
    }

    /// <summary>Typed, bounded nested analysis result. Persisted-file creation,
    /// shell actions, and launches are intentionally NOT part of this outcome.</summary>
    internal sealed class ContainerMemberAnalysisOutcome
    {
        internal bool Complete { get; private set; }
        internal IReadOnlyList<ThreatInfo> Threats { get; private set; }
        internal string CoverageCode { get; private set; }
        internal string CoverageDetail { get; private set; }

        private ContainerMemberAnalysisOutcome(
            bool complete,
            IEnumerable<ThreatInfo> threats,
            string coverageCode,
            string coverageDetail)
        {
            Complete = complete;
            // Threats are copied with nulls removed, so later changes to the caller's sequence do
            // not show; when none remain, the shared empty list is used.
            var copy = threats == null
                ? null
                : new List<ThreatInfo>(System.Linq.Enumerable.Where(threats, threat => threat != null));
            Threats = copy == null || copy.Count == 0
                ? NoThreats
                : new System.Collections.ObjectModel.ReadOnlyCollection<ThreatInfo>(copy);
            CoverageCode = BoundToken(coverageCode, 64);
            CoverageDetail = BoundedContainerInspector.BoundDiagnostic(coverageDetail);
        }

        /// <summary>
        /// Succeeded sets Complete with empty coverage fields, while Incomplete keeps the given
        /// code and detail after bounding.
        /// </summary>
        internal static ContainerMemberAnalysisOutcome Succeeded(
            IEnumerable<ThreatInfo> authoritativeThreats = null)
        {
            return new ContainerMemberAnalysisOutcome(
                true, authoritativeThreats, string.Empty, string.Empty);
        }

        internal static ContainerMemberAnalysisOutcome Incomplete(
            string coverageCode,
            string coverageDetail,
            IEnumerable<ThreatInfo> authoritativeThreats = null)
        {
            return new ContainerMemberAnalysisOutcome(
                false, authoritativeThreats, coverageCode, coverageDetail);
        }

        /// <summary>
        /// Trims the value, then keeps only letters, digits, underscore, hyphen and dot, up to 64
        /// kept characters; e.g. " size/limit:hit " becomes "sizelimithit", and null becomes empty.
        /// </summary>
        private static string BoundToken(string value, int maximum)
        {
            var text = (value ?? string.Empty).Trim();
            var builder = new System.Text.StringBuilder(Math.Min(text.Length, maximum));
            for (int index = 0; index < text.Length && builder.Length < maximum; index++)
            {
                char ch = text[index];
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == '.')
                {
                    builder.Append(ch);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// One shared empty read-only list backs every outcome that has no threats.
        /// </summary>
        private static readonly IReadOnlyList<ThreatInfo> NoThreats =
            new System.Collections.ObjectModel.ReadOnlyCollection<ThreatInfo>(new List<ThreatInfo>());
    }
}
