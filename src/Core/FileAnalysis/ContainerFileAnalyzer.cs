/*
 * Declares the asynchronous callback that analyzes one container member, the container formats,
 * and the kinds of coverage gap an analysis can report. Unknown is 0 in ContainerFormatKind, so an
 * unset format reads as Unknown.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Quarivio.Core.FileAnalysis;

/// <summary>
/// Takes a cancellation token, so a member analysis can be stopped before its task completes.
/// </summary>
internal delegate System.Threading.Tasks.Task<ContainerMemberAnalysisOutcome>
    ContainerMemberAnalyzer(
        ContainerMemberContent member,
        System.Threading.CancellationToken cancellationToken);

internal enum ContainerFormatKind
{
    Unknown,
    Zip,
    PrefixedZip,
    Gzip,
    Rar,
    SevenZip,
    Tar,
    Cabinet,
    Bzip2,
    Xz,
    Iso,
}

internal enum ContainerCoverageGapKind
{
    UnrecognizedContainer,
    UnsupportedFormat,
    InputLimitExceeded,
    EntryLimitExceeded,
    PerEntryOutputLimitExceeded,
    CumulativeOutputLimitExceeded,
    DepthLimitExceeded,
    DeadlineExceeded,
    Cancelled,
    MalformedContainer,
    MultiDiskUnsupported,
    Zip64Unsupported,
    EncryptedEntry,
    UnsupportedCompression,
    IntegrityCheckFailed,
    MemberAnalysisIncomplete,
    MemberAnalysisFailed,
}
