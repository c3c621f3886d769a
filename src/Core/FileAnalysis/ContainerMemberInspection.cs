/*
 * Collects per-member inspection records and coverage gaps for one container.
 * ContainerMemberInspection describes a member by sizes, flags and analysis outcome, without its
 * bytes. ContainerInspectionResult gathers these records and derives whether coverage was full.
 */
using System.Collections.Generic;

namespace Quarivio.Core.FileAnalysis
{
    /// <summary>Typed result for one predeclared container member without exposing extracted bytes.</summary>
    internal sealed class ContainerMemberInspection
    {
        internal string VirtualPath { get; set; }
        internal int Depth { get; set; }
        internal ContainerFormatKind ParentFormat { get; set; }
        internal ContainerFormatKind NestedFormat { get; set; }
        internal long CompressedBytes { get; set; }
        internal long UncompressedBytes { get; set; }
        internal bool IsDirectory { get; set; }
        internal bool IsEncrypted { get; set; }
        internal bool PathWasSanitized { get; set; }
        internal bool ExtractionComplete { get; set; }
        internal ContainerMemberAnalysisOutcome Analysis { get; set; }

        internal bool AnalysisComplete
        {
            // Directories count as analysed without an outcome; any other member needs an Analysis
            // that reports Complete.
            get { return IsDirectory || (Analysis != null && Analysis.Complete); }
        }
    }

    /// <summary>Aggregates search results and explicit coverage gaps.</summary>
    internal sealed class ContainerInspectionResult
    {
        private readonly List<ContainerMemberInspection> _members =
            new List<ContainerMemberInspection>();
        private readonly List<ContainerCoverageGap> _coverageGaps =
            new List<ContainerCoverageGap>();

        internal string RootVirtualPath { get; set; }
        internal ContainerFormatKind RootFormat { get; set; }
        internal bool Complete { get; set; }
        internal bool WasCancelled { get; set; }

        internal IReadOnlyList<ContainerMemberInspection> Members
        {
            // Returns a read-only view over the live list, so members added later still appear
            // through it.
            get { return _members.AsReadOnly(); }
        }

        internal IReadOnlyList<ContainerCoverageGap> CoverageGaps
        {
            get { return _coverageGaps.AsReadOnly(); }
        }

        internal bool HasCoverageGaps
        {
            // True when Complete is false, the run was cancelled, or any gap was recorded.
            // Complete defaults to false, so a caller must set it before this can report no gaps.
            get { return !Complete || WasCancelled || _coverageGaps.Count > 0; }
        }

        internal void AddMember(ContainerMemberInspection member)
        {
            // Null members are ignored.
            if (member != null) _members.Add(member);
        }

        internal void AddGap(ContainerCoverageGapKind kind, string virtualPath, string detail)
        {
            // Adding a gap clears Complete, so full coverage is claimed only while no gap has been
            // added since Complete was last set.
            Complete = false;
            _coverageGaps.Add(new ContainerCoverageGap(kind, virtualPath, detail));
        }
    }
}
