/*
 * Holds one gap met while inspecting a container: its kind, plus a virtual path and detail that
 * pass through BoundedContainerInspector's bounding helpers once, at construction, and stay
 * read-only afterwards.
 */
namespace Quarivio.Core.FileAnalysis
{
    /// <summary>Sanitized, surfaced limitation encountered while inspecting a container.</summary>
    internal sealed class ContainerCoverageGap
    {
        internal ContainerCoverageGapKind Kind { get; private set; }
        internal string VirtualPath { get; private set; }
        internal string Detail { get; private set; }

        internal ContainerCoverageGap(ContainerCoverageGapKind kind, string virtualPath, string detail)
        {
            Kind = kind;
            VirtualPath = BoundedContainerInspector.BoundVirtualPath(virtualPath);
            Detail = BoundedContainerInspector.BoundDiagnostic(detail);
        }
    }
}
