/*
 * Inspects ZIP and gzip containers held in memory, extracts each member under depth, entry,
 * per-member, cumulative-output and time budgets, and passes each extracted member to a
 * caller-supplied analyzer. InspectAsync sets up one InspectionBudget and a linked deadline token.
 * InspectContainerAsync then dispatches by detected format and recurses into members that are
 * themselves recognized containers. ZIP members are cross-checked between a hand-parsed central
 * directory, the local headers and the framework ZipArchive before their CRC-verified bytes are
 * used. Every problem becomes a coverage gap on the shared result. Member buffers are cleared once
 * they have been analyzed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Quarivio.Core.FileAnalysis
{
    // ZIP and GZIP are inspected from immutable bytes with strict decoders and
    // explicit depth, timing, entry, per-member, and cumulative-output budgets.
    // Every authenticated member is handed to the shared file-scanning callback;
    // containers never fail open as clean when bytes could not be opened,
    // decoded, scanned, or proven within budget.
    internal sealed class BoundedContainerInspector
    {
        /// <summary>
        /// Revision number of the analysis rules, exposed through AnalysisRevision.
        /// </summary>
        internal const long CurrentAnalysisRevision = 2;

        /// <summary>
        /// Little-endian ZIP record signatures compared against ReadUInt32 results: end of central
        /// directory, central-directory file header, and local file header.
        /// </summary>
        private const uint ZipEocdSignature = 0x06054B50;
        private const uint ZipCentralSignature = 0x02014B50;
        private const uint ZipLocalSignature = 0x04034B50;
        /// <summary>
        /// Caps on sanitized virtual paths, single path segments and diagnostic text, applied by
        /// BoundVirtualPath, SanitizeSegment and BoundDiagnostic.
        /// </summary>
        private const int MaximumVirtualPathCharacters = 512;
        private const int MaximumVirtualSegmentCharacters = 96;
        private const int MaximumDiagnosticCharacters = 384;
        /// <summary>
        /// Chunk size for decompression loops, so the budget is checked at least once per 32 KiB of
        /// member output.
        /// </summary>
        private const int CopyBufferBytes = 32 * 1024;

        /// <summary>
        /// Lookup table for the reflected CRC-32 used by both ZIP and gzip, built once per process.
        /// </summary>
        private static readonly uint[] Crc32Table = BuildCrc32Table();

        /// <summary>
        /// Instance view of the constant revision.
        /// </summary>
        internal long AnalysisRevision
        {
            get { return CurrentAnalysisRevision; }
        }

        /// <summary>
        /// Public entry point: normalizes options, sanitizes the root path, rejects empty or
        /// oversized input as gaps, runs the recursive inspection under a linked deadline token,
        /// and converts cancellation into either a Cancelled or a DeadlineExceeded gap. The
        /// analyzer delegate is required. A null options object falls back to defaults.
        /// </summary>
        internal async Task<ContainerInspectionResult> InspectAsync(byte[] immutableContainerBytes, string virtualPath, ContainerMemberAnalyzer analyzeMemberAsync, CancellationToken cancellationToken, ContainerInspectionOptions options = null)
        {
            if (analyzeMemberAsync == null)
                throw new ArgumentNullException("analyzeMemberAsync");

            // Normalize is applied to caller options or to defaults, and its result is the budget
            // used everywhere below.
            var budget = (options ?? new ContainerInspectionOptions()).Normalize();
            bool sanitized;
            // The root is sanitized with the same rules as member names, so a null or blank
            // virtualPath becomes "unnamed".
            var safeRoot = SanitizeRootPath(virtualPath, out sanitized);
            // DetectFormat runs before the null check because Matches and
            // LooksLikeValidatedPrefixedZip both return false for null input.
            var result = new ContainerInspectionResult
            {
                RootVirtualPath = safeRoot,
                RootFormat = DetectFormat(immutableContainerBytes),
                Complete = true
            };

            // Empty input is reported as malformed instead of being passed to the decoders.
            if (immutableContainerBytes == null || immutableContainerBytes.LongLength == 0)
            {
                result.AddGap(ContainerCoverageGapKind.MalformedContainer, safeRoot, "The container input was empty.");
                return result;
            }
            // Input size is checked before any parsing, so oversized input never reaches the ZIP
            // or gzip readers.
            if (immutableContainerBytes.Length > budget.MaximumInputBytes)
            {
                result.AddGap(ContainerCoverageGapKind.InputLimitExceeded, safeRoot, "The container input exceeded the bounded inspection limit.");
                return result;
            }

            // The linked source is cancelled by either the caller's token or the CancelAfter
            // timer, and InspectionBudget also checks its own stopwatch against the same deadline.
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                deadline.CancelAfter(budget.Deadline);
                // One budget instance is shared by every nesting level, so entry and output
                // allowances are global to the whole inspection tree.
                var state = new InspectionBudget(budget, cancellationToken, deadline.Token);
                try
                {
                    await InspectContainerAsync(immutableContainerBytes, safeRoot, result.RootFormat, 0, result, state, analyzeMemberAsync).ConfigureAwait(false);
                    state.ThrowIfUnavailable();
                    // Completeness is derived from the gap list after a successful walk: any gap
                    // recorded at any depth makes the result incomplete.
                    result.Complete = result.CoverageGaps.Count == 0;
                }
                catch (OperationCanceledException)
                {
                    // The caller's token decides the kind. If it is set, the run was cancelled.
                    // Otherwise only the deadline could have fired, and the gap is
                    // DeadlineExceeded with WasCancelled left false.
                    bool externalCancellation = cancellationToken.IsCancellationRequested;
                    result.WasCancelled = externalCancellation;
                    result.AddGap(
                        externalCancellation ? ContainerCoverageGapKind.Cancelled : ContainerCoverageGapKind.DeadlineExceeded,
                        safeRoot,
                        externalCancellation ? "Container inspection was cancelled." : "Container inspection exceeded its global deadline.");
                }
            }

            return result;
        }

        /// <summary>
        /// Identifies the container kind from leading magic bytes or fixed-offset signatures. It
        /// never throws on short or null input, because Matches bounds-checks. Only Zip and Gzip
        /// have decoders. Every other recognized kind becomes an UnsupportedFormat gap.
        /// </summary>
        internal static ContainerFormatKind DetectFormat(byte[] bytes)
        {
            if (Matches(bytes, 0, 0x50, 0x4B, 0x03, 0x04) ||
                Matches(bytes, 0, 0x50, 0x4B, 0x05, 0x06) ||
                Matches(bytes, 0, 0x50, 0x4B, 0x07, 0x08))
                return ContainerFormatKind.Zip;
            if (Matches(bytes, 0, 0x1F, 0x8B))
                return ContainerFormatKind.Gzip;
            if (Matches(bytes, 0, 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07))
                return ContainerFormatKind.Rar;
            if (Matches(bytes, 0, 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C))
                return ContainerFormatKind.SevenZip;
            // The tar check reads at offset 257, so input shorter than 262 bytes cannot match it.
            if (Matches(bytes, 257, 0x75, 0x73, 0x74, 0x61, 0x72))
                return ContainerFormatKind.Tar;
            if (Matches(bytes, 0, 0x4D, 0x53, 0x43, 0x46))
                return ContainerFormatKind.Cabinet;
            if (Matches(bytes, 0, 0x42, 0x5A, 0x68))
                return ContainerFormatKind.Bzip2;
            if (Matches(bytes, 0, 0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00))
                return ContainerFormatKind.Xz;
            // The ISO check needs at least 32774 bytes, so smaller inputs skip it.
            if (Matches(bytes, 32769, 0x43, 0x44, 0x30, 0x30, 0x31))
                return ContainerFormatKind.Iso;
            // Checked last, and only when no leading ZIP signature matched, to find archives that
            // have arbitrary bytes before the ZIP data.
            if (LooksLikeValidatedPrefixedZip(bytes))
                return ContainerFormatKind.PrefixedZip;
            return ContainerFormatKind.Unknown;
        }

        /// <summary>
        /// Recursive dispatcher. currentDepth is 0 for the root, and callers only recurse while
        /// currentDepth is below MaximumDepth.
        /// </summary>
        private async Task InspectContainerAsync(byte[] bytes, string virtualPath, ContainerFormatKind format, int currentDepth, ContainerInspectionResult result, InspectionBudget budget, ContainerMemberAnalyzer analyzeMemberAsync)
        {
            budget.ThrowIfUnavailable();
            // Unknown and recognized-but-undecoded formats are both recorded as gaps instead of
            // being ignored, so such input cannot come out complete.
            switch (format)
            {
                case ContainerFormatKind.Zip:
                    await InspectZipAsync(bytes, virtualPath, currentDepth, result, budget, analyzeMemberAsync).ConfigureAwait(false);
                    break;
                case ContainerFormatKind.Gzip:
                    await InspectGzipAsync(bytes, virtualPath, currentDepth, result, budget, analyzeMemberAsync).ConfigureAwait(false);
                    break;
                case ContainerFormatKind.Unknown:
                    result.AddGap(ContainerCoverageGapKind.UnrecognizedContainer, virtualPath, "The bytes did not match a supported container signature.");
                    break;
                default:
                    result.AddGap(ContainerCoverageGapKind.UnsupportedFormat, virtualPath, "The " + format.ToString() + " format is recognized but has no release-approved decoder.");
                    break;
            }
        }

        /// <summary>
        /// Parses and validates the central directory by hand, reserves entry budget for the whole
        /// directory, then walks the framework ZipArchive in parallel with it. For each member it
        /// applies encryption, compression, local-header and size checks, extracts the CRC-verified
        /// bytes, recurses into nested containers, and finally analyzes the member.
        /// </summary>
        private async Task InspectZipAsync(byte[] bytes, string virtualPath, int currentDepth, ContainerInspectionResult result, InspectionBudget budget, ContainerMemberAnalyzer analyzeMemberAsync)
        {
            ZipDirectory directory;
            try
            {
                // ParseZipDirectory throws ZipInspectionException for known structural problems
                // and InvalidDataException from the byte readers. The general catch turns the
                // latter into a MalformedContainer gap.
                directory = ParseZipDirectory(bytes);
            }
            catch (ZipInspectionException ex)
            {
                result.AddGap(ex.Kind, virtualPath, ex.Message);
                return;
            }
            catch (Exception ex)
            {
                result.AddGap(ContainerCoverageGapKind.MalformedContainer, virtualPath, "ZIP metadata could not be validated: " + BoundDiagnostic(ex.GetBaseException().Message));
                return;
            }

            // All declared entries are reserved up front. A directory with 10 entries against 8
            // remaining yields one EntryLimitExceeded gap and no members at all.
            if (!budget.TryReserveEntries(directory.Entries.Count))
            {
                result.AddGap(ContainerCoverageGapKind.EntryLimitExceeded, virtualPath, "The ZIP entry count exceeded the remaining global entry budget.");
                return;
            }

            try
            {
                // The MemoryStream is read-only over the caller's array, so the framework reader
                // cannot change the immutable input.
                using (var input = new MemoryStream(bytes, false))
                using (var archive = new ZipArchive(input, ZipArchiveMode.Read, false))
                {
                    // Members are paired by index below, which requires both directories to list
                    // the same number of entries in the same central-directory order.
                    if (archive.Entries.Count != directory.Entries.Count)
                    {
                        result.AddGap(ContainerCoverageGapKind.MalformedContainer, virtualPath, "The framework ZIP directory disagreed with the validated central directory.");
                        return;
                    }

                    // Case-insensitive set so that names differing only in case receive distinct
                    // "~entry-" virtual paths.
                    var usedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < directory.Entries.Count; i++)
                    {
                        budget.ThrowIfUnavailable();
                        var metadata = directory.Entries[i];
                        var entry = archive.Entries[i];
                        bool pathChanged;
                        // The ordinal feeds the "unnamed-NNNN" and "~entry-NNNN" fallbacks, so
                        // entry 7 with an empty name becomes "parent!/unnamed-0007".
                        var memberPath = BuildMemberVirtualPath(virtualPath, entry.FullName, i, usedPaths, out pathChanged);
                        // A directory must both end with a slash and declare zero compressed and
                        // uncompressed bytes. A slash-terminated name with data is treated as
                        // malformed below.
                        bool isDirectory = (entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.FullName.EndsWith("\\", StringComparison.Ordinal)) &&
                                           metadata.CompressedSize == 0 && metadata.UncompressedSize == 0;
                        var member = new ContainerMemberInspection
                        {
                            VirtualPath = memberPath,
                            Depth = currentDepth + 1,
                            ParentFormat = ContainerFormatKind.Zip,
                            CompressedBytes = metadata.CompressedSize,
                            UncompressedBytes = metadata.UncompressedSize,
                            IsDirectory = isDirectory,
                            IsEncrypted = metadata.IsEncrypted,
                            PathWasSanitized = pathChanged,
                            ExtractionComplete = isDirectory
                        };
                        // The member is recorded before any check, so rejected entries still
                        // appear in the result next to their gap.
                        result.AddMember(member);

                        // Catches a slash-terminated name that carries data, which would otherwise
                        // hide payload behind a directory-looking entry.
                        if ((entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.FullName.EndsWith("\\", StringComparison.Ordinal)) && !isDirectory)
                        {
                            result.AddGap(ContainerCoverageGapKind.MalformedContainer, memberPath, "A directory-shaped ZIP entry contained payload bytes.");
                            continue;
                        }
                        if (isDirectory)
                            continue;
                        // Encrypted members are never decrypted, so they are reported as gaps
                        // rather than scanned.
                        if (metadata.IsEncrypted)
                        {
                            result.AddGap(ContainerCoverageGapKind.EncryptedEntry, memberPath, "The encrypted ZIP member could not be inspected.");
                            continue;
                        }
                        // Only stored (0) and deflate (8) are accepted. Any other method number is
                        // reported instead of being handed to the framework reader.
                        if (metadata.CompressionMethod != 0 && metadata.CompressionMethod != 8)
                        {
                            result.AddGap(ContainerCoverageGapKind.UnsupportedCompression, memberPath, "The ZIP member used unsupported compression method " + metadata.CompressionMethod.ToString() + ".");
                            continue;
                        }

                        // The local header must agree with the central record before its data is
                        // trusted.
                        string localHeaderFailure;
                        if (!ValidateLocalHeader(bytes, metadata, out localHeaderFailure))
                        {
                            result.AddGap(ContainerCoverageGapKind.MalformedContainer, memberPath, localHeaderFailure);
                            continue;
                        }
                        // The per-member cap is checked against the declared size before any
                        // output buffer is allocated.
                        if (metadata.UncompressedSize > budget.Options.MaximumEntryOutputBytes)
                        {
                            result.AddGap(ContainerCoverageGapKind.PerEntryOutputLimitExceeded, memberPath, "The ZIP member exceeded the bounded per-entry output limit.");
                            continue;
                        }
                        // Output is reserved from the declared size before extraction. Nothing
                        // here returns the reservation if extraction later fails.
                        if (!budget.TryReserveOutput((long)metadata.UncompressedSize))
                        {
                            result.AddGap(ContainerCoverageGapKind.CumulativeOutputLimitExceeded, memberPath, "The ZIP member exceeded the remaining cumulative output budget.");
                            continue;
                        }

                        byte[] memberBytes;
                        try
                        {
                            // Returns a buffer that passed the length and CRC checks. On failure
                            // the buffer is cleared inside the reader and an exception is thrown.
                            memberBytes = ReadZipEntryExactly(entry, metadata, budget);
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is rethrown so the whole inspection stops and
                            // InspectAsync records it once at the root.
                            throw;
                        }
                        catch (ZipInspectionException memberEx)
                        {
                            result.AddGap(memberEx.Kind, memberPath, memberEx.Message);
                            continue;
                        }
                        catch (Exception ex)
                        {
                            result.AddGap(ContainerCoverageGapKind.MalformedContainer, memberPath, "The ZIP member could not be read safely: " + BoundDiagnostic(ex.GetBaseException().Message));
                            continue;
                        }

                        try
                        {
                            // Marked complete once the CRC-verified bytes are in hand, before
                            // nested inspection or analysis, either of which may still add gaps.
                            member.ExtractionComplete = true;
                            var nested = DetectFormat(memberBytes);
                            member.NestedFormat = nested;
                            // Nested containers are inspected first, and the member itself is then
                            // still analyzed as a file, whether or not recursion happened.
                            if (nested != ContainerFormatKind.Unknown)
                            {
                                // At MaximumDepth 3, a member found while inspecting a depth-3
                                // container is reported instead of opened.
                                if (currentDepth >= budget.Options.MaximumDepth)
                                    result.AddGap(ContainerCoverageGapKind.DepthLimitExceeded, memberPath, "A nested container exceeded the global recursion depth.");
                                else
                                    await InspectContainerAsync(memberBytes, memberPath, nested, currentDepth + 1, result, budget, analyzeMemberAsync).ConfigureAwait(false);
                            }
                            // Every extracted non-directory member reaches the analyzer, including
                            // ones that are themselves containers.
                            await AnalyzeMemberAsync(member, memberBytes, result, budget, analyzeMemberAsync).ConfigureAwait(false);
                        }
                        finally
                        {
                            // Clears the member buffer after analysis and recursion, whether they
                            // succeeded or threw.
                            ZeroBytes(memberBytes);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Only cancellation escapes. Framework read errors become container-level gaps
                // below, and members already processed keep their results.
                throw;
            }
            catch (InvalidDataException ex)
            {
                result.AddGap(ContainerCoverageGapKind.MalformedContainer, virtualPath, "The framework ZIP reader rejected the container: " + BoundDiagnostic(ex.GetBaseException().Message));
            }
            catch (NotSupportedException ex)
            {
                result.AddGap(ContainerCoverageGapKind.UnsupportedCompression, virtualPath, "The framework ZIP reader encountered an unsupported feature: " + BoundDiagnostic(ex.GetBaseException().Message));
            }
            catch (Exception ex)
            {
                result.AddGap(ContainerCoverageGapKind.MalformedContainer, virtualPath, "ZIP inspection failed safely: " + BoundDiagnostic(ex.GetBaseException().Message));
            }
        }

        /// <summary>
        /// Validates the gzip header, takes the CRC and length from the 8-byte trailer,
        /// decompresses exactly that many bytes, checks the CRC, then recurses into and analyzes
        /// the single member, just as InspectZipAsync does.
        /// </summary>
        private async Task InspectGzipAsync(byte[] bytes, string virtualPath, int currentDepth, ContainerInspectionResult result, InspectionBudget budget, ContainerMemberAnalyzer analyzeMemberAsync)
        {
            string invalidReason;
            if (!TryValidateGzipHeader(bytes, out invalidReason))
            {
                result.AddGap(ContainerCoverageGapKind.MalformedContainer, virtualPath, invalidReason);
                return;
            }
            if (!budget.TryReserveEntries(1))
            {
                result.AddGap(ContainerCoverageGapKind.EntryLimitExceeded, virtualPath, "The gzip member exceeded the remaining global entry budget.");
                return;
            }

            // The gzip trailer holds the CRC-32 and then the uncompressed length, each
            // little-endian, in the last eight bytes. The header check has already ensured at
            // least 18 bytes.
            uint expectedCrc = ReadUInt32(bytes, bytes.Length - 8);
            uint expectedLength = ReadUInt32(bytes, bytes.Length - 4);
            bool pathChanged;
            // A fresh set is used because a gzip stream has exactly one member, so no name
            // collisions are possible.
            var memberPath = BuildMemberVirtualPath(virtualPath, DeriveGzipMemberName(virtualPath), 0, new HashSet<string>(StringComparer.OrdinalIgnoreCase), out pathChanged);
            var member = new ContainerMemberInspection
            {
                VirtualPath = memberPath,
                Depth = currentDepth + 1,
                ParentFormat = ContainerFormatKind.Gzip,
                CompressedBytes = bytes.Length,
                UncompressedBytes = expectedLength,
                PathWasSanitized = pathChanged
            };
            result.AddMember(member);

            // The trailer length drives the per-member and cumulative limits, exactly as ZIP's
            // declared sizes do.
            if (expectedLength > budget.Options.MaximumEntryOutputBytes)
            {
                result.AddGap(ContainerCoverageGapKind.PerEntryOutputLimitExceeded, memberPath, "The gzip member exceeded the bounded per-entry output limit.");
                return;
            }
            if (!budget.TryReserveOutput(expectedLength))
            {
                result.AddGap(ContainerCoverageGapKind.CumulativeOutputLimitExceeded, memberPath, "The gzip member exceeded the remaining cumulative output budget.");
                return;
            }

            byte[] decompressed;
            try
            {
                // Throws if the stream yields fewer or more bytes than the trailer declared.
                decompressed = ReadGzipExactly(bytes, expectedLength, budget);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (ZipInspectionException gzipEx)
            {
                result.AddGap(gzipEx.Kind, memberPath, gzipEx.Message);
                return;
            }
            catch (Exception ex)
            {
                result.AddGap(ContainerCoverageGapKind.MalformedContainer, memberPath, "The gzip member could not be read safely: " + BoundDiagnostic(ex.GetBaseException().Message));
                return;
            }

            try
            {
                // CRC is compared after the length check, so a stream whose length matches but
                // whose content is corrupted is still rejected.
                if (ComputeCrc32(decompressed) != expectedCrc)
                {
                    result.AddGap(ContainerCoverageGapKind.IntegrityCheckFailed, memberPath, "The gzip member CRC did not match its authenticated trailer metadata.");
                    return;
                }
                member.ExtractionComplete = true;
                // Replaces the trailer length with the verified buffer length.
                member.UncompressedBytes = decompressed.Length;
                var nested = DetectFormat(decompressed);
                member.NestedFormat = nested;
                if (nested != ContainerFormatKind.Unknown)
                {
                    if (currentDepth >= budget.Options.MaximumDepth)
                        result.AddGap(ContainerCoverageGapKind.DepthLimitExceeded, memberPath, "A nested container exceeded the global recursion depth.");
                    else
                        await InspectContainerAsync(decompressed, memberPath, nested, currentDepth + 1, result, budget, analyzeMemberAsync).ConfigureAwait(false);
                }
                // Analysis follows any nested inspection, the same order as ZIP members.
                await AnalyzeMemberAsync(member, decompressed, result, budget, analyzeMemberAsync).ConfigureAwait(false);
            }
            finally
            {
                ZeroBytes(decompressed);
            }
        }

        /// <summary>
        /// Calls the analyzer with the member bytes and the deadline token, waits no longer than
        /// the remaining budget, and records missing, failed or incomplete outcomes as gaps.
        /// Cancellation caused by the deadline or the caller propagates. Cancellation raised by the
        /// analyzer itself while the budget token is still clear is recorded as incomplete
        /// coverage.
        /// </summary>
        private async Task AnalyzeMemberAsync(ContainerMemberInspection member, byte[] memberBytes, ContainerInspectionResult result, InspectionBudget budget, ContainerMemberAnalyzer analyzeMemberAsync)
        {
            budget.ThrowIfUnavailable();
            var content = new ContainerMemberContent(memberBytes, member.VirtualPath, member.Depth, member.ParentFormat, member.NestedFormat);
            Task<ContainerMemberAnalysisOutcome> analysisTask;
            try
            {
                // The synchronous call is guarded separately because the delegate can throw before
                // any task exists.
                analysisTask = analyzeMemberAsync(content, budget.Token);
            }
            catch (Exception ex)
            {
                result.AddGap(ContainerCoverageGapKind.MemberAnalysisFailed, member.VirtualPath, "The authoritative member analyzer failed before returning a task: " + BoundDiagnostic(ex.GetBaseException().Message));
                return;
            }
            // A null task would make the WhenAny below fail, so it is reported as a failed
            // analysis.
            if (analysisTask == null)
            {
                result.AddGap(ContainerCoverageGapKind.MemberAnalysisFailed, member.VirtualPath, "The authoritative member analyzer returned no task.");
                return;
            }

            Task timeoutTask;
            ContainerMemberAnalysisOutcome outcome;
            try
            {
                // With no time left, ThrowIfUnavailable normally throws. The explicit throw covers
                // a clamped zero that the stopwatch check has not yet caught.
                var remaining = budget.Remaining;
                if (remaining <= TimeSpan.Zero)
                {
                    budget.ThrowIfUnavailable();
                    throw new OperationCanceledException(budget.Token);
                }
                // The delay shares the budget token, so the wait also ends early on caller
                // cancellation.
                timeoutTask = Task.Delay(remaining, budget.Token);
                // If the timer finishes first, the analyzer task is abandoned but still observed,
                // so a later fault does not go unobserved.
                if (await Task.WhenAny(analysisTask, timeoutTask).ConfigureAwait(false) != analysisTask)
                {
                    ObserveLateTask(analysisTask);
                    throw new OperationCanceledException(budget.Token);
                }
                // Awaiting rethrows the analyzer's own exception, which the catches below
                // classify.
                outcome = await analysisTask.ConfigureAwait(false);
                // Rechecked after the analyzer returns, so an outcome that arrives after the
                // deadline is not accepted.
                budget.ThrowIfUnavailable();
                member.Analysis = outcome;
                // The outcome is stored even when null, then flagged as a failure.
                if (outcome == null)
                {
                    result.AddGap(ContainerCoverageGapKind.MemberAnalysisFailed, member.VirtualPath, "The authoritative member analyzer returned no outcome.");
                    return;
                }
                // An incomplete outcome without a usable detail gets the generic message,
                // otherwise the analyzer's text is used.
                if (!outcome.Complete)
                    result.AddGap(ContainerCoverageGapKind.MemberAnalysisIncomplete, member.VirtualPath, string.IsNullOrWhiteSpace(outcome.CoverageDetail) ? "The authoritative member analyzer reported incomplete coverage." : outcome.CoverageDetail);
            }
            catch (OperationCanceledException) when (!budget.Token.IsCancellationRequested)
            {
                result.AddGap(ContainerCoverageGapKind.MemberAnalysisIncomplete, member.VirtualPath, "The authoritative member analyzer cancelled its own analysis.");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                result.AddGap(ContainerCoverageGapKind.MemberAnalysisFailed, member.VirtualPath, "The authoritative member analyzer failed: " + BoundDiagnostic(ex.GetBaseException().Message));
            }
        }

        /// <summary>
        /// Locates the end-of-central-directory record, rejects ZIP64 sentinels and multi-disk
        /// fields, and walks every declared central record within the declared bounds. Each record
        /// keeps flags, method, CRC, sizes, local offset and raw name bytes. Any leftover or
        /// missing bytes inside the declared region are rejected.
        /// </summary>
        private static ZipDirectory ParseZipDirectory(byte[] bytes)
        {
            // 22 bytes is the fixed size of an end-of-central-directory record with no comment.
            if (bytes == null || bytes.Length < 22)
                throw new ZipInspectionException(ContainerCoverageGapKind.MalformedContainer, "The ZIP end-of-central-directory record was missing.");

            // The record must end the input exactly once its comment is counted. Anything else is
            // rejected as ambiguous.
            int eocd = FindValidatedEocd(bytes);
            if (eocd < 0)
                throw new ZipInspectionException(ContainerCoverageGapKind.MalformedContainer, "The ZIP end-of-central-directory record was malformed or ambiguous.");

            ushort disk = ReadUInt16(bytes, eocd + 4);
            ushort centralDisk = ReadUInt16(bytes, eocd + 6);
            ushort entriesOnDisk = ReadUInt16(bytes, eocd + 8);
            ushort entriesTotal = ReadUInt16(bytes, eocd + 10);
            uint centralSize = ReadUInt32(bytes, eocd + 12);
            uint centralOffset = ReadUInt32(bytes, eocd + 16);

            // The all-ones values are the ZIP64 sentinels, so such archives are reported as
            // unsupported rather than misread with 32-bit fields.
            if (entriesTotal == 0xFFFF || entriesOnDisk == 0xFFFF || centralSize == 0xFFFFFFFF || centralOffset == 0xFFFFFFFF)
                throw new ZipInspectionException(ContainerCoverageGapKind.Zip64Unsupported, "ZIP64 metadata is recognized but not supported by the bounded decoder.");
            // Disk numbers must be zero and the per-disk count must equal the total, which rules
            // out spanned archives.
            if (disk != 0 || centralDisk != 0 || entriesOnDisk != entriesTotal)
                throw new ZipInspectionException(ContainerCoverageGapKind.MultiDiskUnsupported, "Multi-disk or spanned ZIP archives are not supported.");
            long centralEnd = (long)centralOffset + centralSize;
            // The directory must fit before the EOCD record. A directory at offset 100 with size
            // 300 needs centralEnd 400, no later than the EOCD offset.
            if (centralOffset > int.MaxValue || centralEnd < centralOffset || centralEnd > eocd || centralEnd > bytes.Length)
                throw new ZipInspectionException(ContainerCoverageGapKind.MalformedContainer, "The ZIP central-directory bounds were invalid.");

            int position = checked((int)centralOffset);
            int end = checked((int)centralEnd);
            var entries = new List<ZipDirectoryEntry>(entriesTotal);
            for (int count = 0; count < entriesTotal; count++)
            {
                // Each central record has 46 fixed bytes before its variable fields, so fewer than
                // 46 bytes left means truncation.
                if (position > end - 46 || ReadUInt32(bytes, position) != ZipCentralSignature)
                    throw new ZipInspectionException(ContainerCoverageGapKind.MalformedContainer, "The ZIP central directory ended before every declared entry was validated.");
                ushort flags = ReadUInt16(bytes, position + 8);
                ushort method = ReadUInt16(bytes, position + 10);
                uint crc = ReadUInt32(bytes, position + 16);
                uint compressed = ReadUInt32(bytes, position + 20);
                uint uncompressed = ReadUInt32(bytes, position + 24);
                ushort nameLength = ReadUInt16(bytes, position + 28);
                ushort extraLength = ReadUInt16(bytes, position + 30);
                ushort commentLength = ReadUInt16(bytes, position + 32);
                uint localOffset = ReadUInt32(bytes, position + 42);
                if (compressed == 0xFFFFFFFF || uncompressed == 0xFFFFFFFF || localOffset == 0xFFFFFFFF)
                    throw new ZipInspectionException(ContainerCoverageGapKind.Zip64Unsupported, "A ZIP member required ZIP64 size or offset metadata.");
                // Computed in long so that three 16-bit lengths cannot overflow. Name 8, extra 0,
                // comment 0 advances 54 bytes.
                long recordEnd = position + 46L + nameLength + extraLength + commentLength;
                if (recordEnd < position || recordEnd > end)
                    throw new ZipInspectionException(ContainerCoverageGapKind.MalformedContainer, "A ZIP central-directory entry exceeded its declared bounds.");
                // Raw name bytes are kept for the byte-for-byte comparison against the local
                // header.
                var nameBytes = new byte[nameLength];
                Buffer.BlockCopy(bytes, position + 46, nameBytes, 0, nameLength);
                entries.Add(new ZipDirectoryEntry
                {
                    Flags = flags,
                    CompressionMethod = method,
                    Crc32 = crc,
                    CompressedSize = compressed,
                    UncompressedSize = uncompressed,
                    LocalHeaderOffset = localOffset,
                    NameBytes = nameBytes
                });
                position = checked((int)recordEnd);
            }
            // After exactly entriesTotal records, the position must land on the declared end, so
            // no unparsed bytes are hidden inside the directory.
            if (position != end)
                throw new ZipInspectionException(ContainerCoverageGapKind.MalformedContainer, "Unvalidated bytes remained inside the declared ZIP central directory.");
            return new ZipDirectory { Entries = entries };
        }

        /// <summary>
        /// Scans backward from the last possible position, limited by the maximum 65535-byte
        /// comment. It accepts the first signature whose comment length reaches exactly to the end
        /// of input. For 100 bytes and no comment, a signature at 78 gives 78 + 22 + 0 = 100.
        /// Returns -1 when none fits.
        /// </summary>
        private static int FindValidatedEocd(byte[] bytes)
        {
            // Caps the backward scan at 65557 bytes, which is the record size plus the longest
            // possible comment.
            int minimum = Math.Max(0, bytes.Length - (22 + 65535));
            for (int candidate = bytes.Length - 22; candidate >= minimum; candidate--)
            {
                if (ReadUInt32(bytes, candidate) != ZipEocdSignature)
                    continue;
                int commentLength = ReadUInt16(bytes, candidate + 20);
                if (candidate + 22 + commentLength == bytes.Length)
                    return candidate;
            }
            return -1;
        }

        /// <summary>
        /// Detects ZIP data that has other bytes in front of it: the input must not start with a
        /// ZIP signature, must have a validated EOCD record past offset 0, and must have a central
        /// directory of plausible shape. For ZIP64 sentinels it checks the ZIP64 tail instead.
        /// </summary>
        private static bool LooksLikeValidatedPrefixedZip(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 22 || Matches(bytes, 0, 0x50, 0x4B, 0x03, 0x04) || Matches(bytes, 0, 0x50, 0x4B, 0x05, 0x06) || Matches(bytes, 0, 0x50, 0x4B, 0x07, 0x08))
                return false;

            int eocd = FindValidatedEocd(bytes);
            // An EOCD at offset 0 means no prefix could exist, and -1 means none was found.
            if (eocd <= 0)
                return false;

            ushort entriesTotal = ReadUInt16(bytes, eocd + 10);
            uint centralSize = ReadUInt32(bytes, eocd + 12);
            uint centralOffset = ReadUInt32(bytes, eocd + 16);
            // Sentinel values defer to the ZIP64 locator and record check.
            if (entriesTotal == 0xFFFF || centralSize == 0xFFFFFFFF || centralOffset == 0xFFFFFFFF)
                return HasValidatedZip64Tail(bytes, eocd);

            // Where the directory would start if it sits immediately before the EOCD record. A
            // directory of size 200 ending at EOCD 5000 would start at 4800, whatever its declared
            // offset says.
            long zipStartCandidate = eocd - centralSize;
            return ValidateCentralDirectoryShape(bytes, centralOffset, centralSize, entriesTotal, eocd) && centralOffset > 0 ||
                   (zipStartCandidate > 0 && ValidateCentralDirectoryShape(bytes, zipStartCandidate, centralSize, entriesTotal, eocd));
        }

        /// <summary>
        /// Shape-only check used for detection: bounds, signatures and record lengths, without
        /// reading sizes or names.
        /// </summary>
        private static bool ValidateCentralDirectoryShape(byte[] bytes, long start, uint declaredSize, ushort declaredEntries, int eocd)
        {
            long end = start + declaredSize;
            if (start < 0 || end < start || end > eocd || end > bytes.Length)
                return false;
            // An empty archive is plausible only when it also declares a zero-length directory.
            if (declaredEntries == 0)
                return declaredSize == 0;
            if (start > int.MaxValue)
                return false;

            int position = (int)start;
            // At most 64 records are walked, which bounds the detection cost for large
            // directories.
            int sample = Math.Min(declaredEntries, (ushort)64);
            for (int count = 0; count < sample; count++)
            {
                if (position > end - 46 || ReadUInt32(bytes, position) != ZipCentralSignature)
                    return false;
                ushort nameLength = ReadUInt16(bytes, position + 28);
                ushort extraLength = ReadUInt16(bytes, position + 30);
                ushort commentLength = ReadUInt16(bytes, position + 32);
                long next = position + 46L + nameLength + extraLength + commentLength;
                if (next < position || next > end)
                    return false;
                position = (int)next;
            }
            // When more than 64 entries are declared, 64 well-formed records are accepted.
            // Otherwise the walk must end exactly at the declared end.
            return declaredEntries > sample || position == end;
        }

        /// <summary>
        /// Looks for the ZIP64 end-of-central-directory locator exactly 20 bytes before the EOCD
        /// record. It then scans back for a ZIP64 end record whose size field, plus its 12-byte
        /// lead, lands exactly on the locator, and requires that record to start after offset 0.
        /// </summary>
        private static bool HasValidatedZip64Tail(byte[] bytes, int eocd)
        {
            // The locator is a fixed 20-byte structure, so it must begin exactly 20 bytes before
            // the EOCD record.
            if (eocd < 20 || ReadUInt32(bytes, eocd - 20) != 0x07064B50)
                return false;
            int locator = eocd - 20;
            int minimum = Math.Max(0, locator - (22 + 65535));
            for (int candidate = locator - 12; candidate >= minimum; candidate--)
            {
                if (ReadUInt32(bytes, candidate) != 0x06064B50)
                    continue;
                ulong recordSize = ReadUInt64(bytes, candidate + 4);
                // A candidate at 900 with recordSize 44 satisfies 900 + 12 + 44 = 956 only when
                // the locator is at 956.
                if (candidate + 12L + (long)recordSize == locator)
                    return candidate > 0;
            }
            return false;
        }

        /// <summary>
        /// Checks that the local header at the central record's offset is in range, carries the
        /// local signature, and agrees with the central record. Method, flags and exact name bytes
        /// must match. When no data descriptor is flagged, the CRC and both sizes must match too.
        /// Also checks that the member's compressed data fits in the input.
        /// </summary>
        private static bool ValidateLocalHeader(byte[] bytes, ZipDirectoryEntry metadata, out string failure)
        {
            failure = string.Empty;
            if (metadata.LocalHeaderOffset > int.MaxValue)
            {
                failure = "The ZIP local-header offset was outside the bounded input.";
                return false;
            }
            int offset = (int)metadata.LocalHeaderOffset;
            // A local header has 30 fixed bytes, so the offset must leave at least that many.
            if (offset < 0 || offset > bytes.Length - 30 || ReadUInt32(bytes, offset) != ZipLocalSignature)
            {
                failure = "The ZIP local header was missing or outside the bounded input.";
                return false;
            }
            ushort flags = ReadUInt16(bytes, offset + 6);
            ushort method = ReadUInt16(bytes, offset + 8);
            ushort nameLength = ReadUInt16(bytes, offset + 26);
            ushort extraLength = ReadUInt16(bytes, offset + 28);
            // Data begins after the 30 fixed bytes plus the local name and extra field. Offset 0,
            // name 8, extra 4 gives data from 42 to 42 plus the compressed size.
            long dataStart = offset + 30L + nameLength + extraLength;
            long dataEnd = dataStart + metadata.CompressedSize;
            if (dataStart < offset || dataEnd < dataStart || dataEnd > bytes.Length)
            {
                failure = "The ZIP member data exceeded the bounded input.";
                return false;
            }
            // Flags are compared as a whole word, so encryption bits cannot differ between the two
            // headers.
            if (method != metadata.CompressionMethod || flags != metadata.Flags)
            {
                failure = "The ZIP local and central compression or security flags disagreed.";
                return false;
            }
            if (nameLength != metadata.NameBytes.Length)
            {
                failure = "The ZIP local and central member names had different lengths.";
                return false;
            }
            for (int i = 0; i < nameLength; i++)
            {
                if (bytes[offset + 30 + i] != metadata.NameBytes[i])
                {
                    failure = "The ZIP local and central member names disagreed.";
                    return false;
                }
            }
            // With general-purpose bit 3 (data descriptor) set, the local fields may be zero, so
            // only headers without it are compared field by field.
            if ((flags & 0x0008) == 0)
            {
                uint localCrc = ReadUInt32(bytes, offset + 14);
                uint localCompressed = ReadUInt32(bytes, offset + 18);
                uint localUncompressed = ReadUInt32(bytes, offset + 22);
                if (localCrc != metadata.Crc32 || localCompressed != metadata.CompressedSize || localUncompressed != metadata.UncompressedSize)
                {
                    failure = "The ZIP local and central integrity metadata disagreed.";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Extracts one ZIP member into an exactly sized buffer and proves its length and CRC
        /// against the validated central metadata. Ownership of the buffer passes to the caller
        /// only on success.
        /// </summary>
        private static byte[] ReadZipEntryExactly(ZipArchiveEntry entry, ZipDirectoryEntry metadata, InspectionBudget budget)
        {
            if (metadata.UncompressedSize > int.MaxValue)
                throw new ZipInspectionException(ContainerCoverageGapKind.PerEntryOutputLimitExceeded, "The ZIP member exceeded the addressable extraction range.");
            // The framework's view of the sizes must agree with the hand-parsed directory before
            // its stream is trusted.
            if (entry.Length != metadata.UncompressedSize || entry.CompressedLength != metadata.CompressedSize)
                throw new ZipInspectionException(ContainerCoverageGapKind.MalformedContainer, "The framework ZIP metadata disagreed with the validated directory.");

            // Allocation uses the declared size, which the caller has already bounded by the
            // per-member and cumulative limits.
            var output = new byte[(int)metadata.UncompressedSize];
            bool transferred = false;
            try
            {
                using (var source = entry.Open())
                {
                    int total = 0;
                    while (total < output.Length)
                    {
                        budget.ThrowIfUnavailable();
                        int requested = Math.Min(CopyBufferBytes, output.Length - total);
                        // A zero read before the buffer is full ends the loop, and the length
                        // check that follows reports the shortfall.
                        int read = source.Read(output, total, requested);
                        if (read <= 0)
                            break;
                        total += read;
                    }
                    budget.ThrowIfUnavailable();
                    // One extra ReadByte must hit end of stream. A member that would inflate past
                    // its declared size fails here instead of being silently truncated.
                    if (total != output.Length || source.ReadByte() != -1)
                        throw new ZipInspectionException(ContainerCoverageGapKind.IntegrityCheckFailed, "The ZIP member output length disagreed with its validated metadata.");
                }
                // The CRC is computed over the full output and compared with the central-directory
                // value.
                if (ComputeCrc32(output) != metadata.Crc32)
                    throw new ZipInspectionException(ContainerCoverageGapKind.IntegrityCheckFailed, "The ZIP member CRC did not match its validated metadata.");
                transferred = true;
                return output;
            }
            finally
            {
                // On any failure the partially filled buffer is cleared before the exception
                // leaves.
                if (!transferred)
                    ZeroBytes(output);
            }
        }

        /// <summary>
        /// Walks the gzip header per its flags: deflate method only, no reserved bits, optional
        /// extra field, NUL-terminated name and comment, and optional header CRC. Every field must
        /// stay before the 8-byte trailer. Header CRC bytes are skipped, not verified.
        /// </summary>
        private static bool TryValidateGzipHeader(byte[] bytes, out string failure)
        {
            failure = string.Empty;
            // 18 bytes is the 10-byte fixed header plus the 8-byte trailer. Byte 2 must be 8, the
            // deflate method.
            if (bytes == null || bytes.Length < 18 || !Matches(bytes, 0, 0x1F, 0x8B) || bytes[2] != 8)
            {
                failure = "The gzip header was missing or used an unsupported compression method.";
                return false;
            }
            byte flags = bytes[3];
            // The top three flag bits are reserved and must be clear.
            if ((flags & 0xE0) != 0)
            {
                failure = "The gzip header contained reserved flag bits.";
                return false;
            }
            // The fixed header is 10 bytes, and optional fields follow in flag order.
            int position = 10;
            // Optional fields may not reach into the trailer.
            int exclusiveEnd = bytes.Length - 8;
            if ((flags & 0x04) != 0)
            {
                if (position > exclusiveEnd - 2)
                {
                    failure = "The gzip extra-field length was truncated.";
                    return false;
                }
                ushort extraLength = ReadUInt16(bytes, position);
                position += 2;
                // The 16-bit length is added to an already small position, so the int sum cannot
                // overflow.
                if (position + extraLength > exclusiveEnd)
                {
                    failure = "The gzip extra field exceeded the bounded header.";
                    return false;
                }
                position += extraLength;
            }
            if ((flags & 0x08) != 0 && !SkipNullTerminated(bytes, ref position, exclusiveEnd))
            {
                failure = "The gzip original filename was not terminated safely.";
                return false;
            }
            if ((flags & 0x10) != 0 && !SkipNullTerminated(bytes, ref position, exclusiveEnd))
            {
                failure = "The gzip comment was not terminated safely.";
                return false;
            }
            // The header CRC bit only adds two bytes to skip.
            if ((flags & 0x02) != 0)
            {
                if (position > exclusiveEnd - 2)
                {
                    failure = "The gzip header checksum was truncated.";
                    return false;
                }
                position += 2;
            }
            if (position > exclusiveEnd)
            {
                failure = "The gzip compressed stream had invalid bounds.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Decompresses the gzip stream into an exactly sized buffer and requires the stream to end
        /// exactly there. On failure the buffer is cleared and the exception propagates. The CRC is
        /// checked by the caller.
        /// </summary>
        private static byte[] ReadGzipExactly(byte[] bytes, uint declaredLength, InspectionBudget budget)
        {
            if (declaredLength > int.MaxValue)
                throw new ZipInspectionException(ContainerCoverageGapKind.PerEntryOutputLimitExceeded, "The gzip member exceeded the addressable extraction range.");

            // The buffer is sized from the trailer's declared length, which the caller has already
            // checked against the budgets.
            var output = new byte[(int)declaredLength];
            bool transferred = false;
            try
            {
                using (var input = new MemoryStream(bytes, false))
                using (var decompressor = new GZipStream(input, CompressionMode.Decompress, false))
                {
                    int total = 0;
                    while (total < output.Length)
                    {
                        budget.ThrowIfUnavailable();
                        int requested = Math.Min(CopyBufferBytes, output.Length - total);
                        // Reads at most CopyBufferBytes at a time, so the deadline is checked
                        // between chunks.
                        int read = decompressor.Read(output, total, requested);
                        if (read <= 0)
                            break;
                        total += read;
                    }
                    budget.ThrowIfUnavailable();
                    // Any output beyond the declared length, or a shortfall, is treated as an
                    // integrity failure.
                    if (total != output.Length || decompressor.ReadByte() != -1)
                        throw new ZipInspectionException(ContainerCoverageGapKind.IntegrityCheckFailed, "The gzip output length disagreed with its trailer metadata.");
                }
                transferred = true;
                return output;
            }
            finally
            {
                if (!transferred)
                    ZeroBytes(output);
            }
        }

        private static void ZeroBytes(byte[] bytes)
        {
            // This does not make .NET copies forensically unrecoverable; it
            // only clears the contents of the given staging buffer.
            if (bytes == null || bytes.Length == 0)
                return;
            Array.Clear(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Advances position past the first NUL before exclusiveEnd and returns true. It returns
        /// false if the region ends first, in which case position has moved to exclusiveEnd.
        /// </summary>
        private static bool SkipNullTerminated(byte[] bytes, ref int position, int exclusiveEnd)
        {
            while (position < exclusiveEnd)
            {
                if (bytes[position++] == 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Derives the member name from the last "!/" segment of the container path, with a
        /// trailing ".gz" or ".gzip" removed. For "logs.zip!/a/b.gz" the result is "a/b". Blank
        /// results fall back to "gzip-member".
        /// </summary>
        private static string DeriveGzipMemberName(string virtualPath)
        {
            var value = virtualPath ?? "gzip-member";
            // Only the last "!/" is used, so a nested gzip is named after its own entry, not after
            // its outer container.
            int marker = value.LastIndexOf("!/", StringComparison.Ordinal);
            if (marker >= 0)
                value = value.Substring(marker + 2);
            if (value.EndsWith(".gzip", StringComparison.OrdinalIgnoreCase))
                value = value.Substring(0, value.Length - 5);
            else if (value.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
                value = value.Substring(0, value.Length - 3);
            if (string.IsNullOrWhiteSpace(value))
                value = "gzip-member";
            return value;
        }

        /// <summary>
        /// Reuses BuildMemberVirtualPath under a fixed "container" parent and strips that prefix
        /// again. "C:\dir\f.zip" becomes "C_/dir/f.zip" with changed set.
        /// </summary>
        private static string SanitizeRootPath(string value, out bool changed)
        {
            var empty = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var path = BuildMemberVirtualPath("container", string.IsNullOrWhiteSpace(value) ? "unnamed" : value, 0, empty, out changed);
            // The prefix is always present, because the parent has no characters that
            // BoundVirtualPath replaces and truncation keeps at least 501 suffix characters.
            return path.Substring("container!/".Length);
        }

        /// <summary>
        /// Builds "parent!/suffix" from an untrusted member name: backslashes become slashes, "."
        /// is dropped, ".." becomes "_parent_", segments are sanitized, at most 12 are kept, the
        /// path is capped, and collisions get "~entry-NNNN" markers. "a.zip" with "..\x/./y" yields
        /// "a.zip!/_parent_/x/y". changed reports any alteration.
        /// </summary>
        private static string BuildMemberVirtualPath(string parent, string rawName, int ordinal, HashSet<string> usedPaths, out bool changed)
        {
            string value = rawName ?? string.Empty;
            string normalized = value.Replace('\\', '/');
            // Backslashes, a leading slash and a drive-letter prefix each count as changes, even
            // though only the backslash replacement alters the text itself.
            changed = !string.Equals(value, normalized, StringComparison.Ordinal) || normalized.StartsWith("/", StringComparison.Ordinal) || normalized.StartsWith("//", StringComparison.Ordinal) || (normalized.Length >= 2 && char.IsLetter(normalized[0]) && normalized[1] == ':');
            var rawSegments = normalized.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var segments = new List<string>();
            for (int i = 0; i < rawSegments.Length && segments.Count < 12; i++)
            {
                var item = rawSegments[i];
                if (item == ".")
                {
                    changed = true;
                    continue;
                }
                if (item == "..")
                {
                    // Never collapse traversal. Preserve the intent without
                    // allowing the virtual identity to be interpreted as a path.
                    segments.Add("_parent_");
                    changed = true;
                    continue;
                }
                var safe = SanitizeSegment(item, ref changed);
                if (safe.Length > 0)
                    segments.Add(safe);
            }
            if (rawSegments.Length > 12)
                changed = true;
            if (segments.Count == 0)
            {
                // A name with no usable segments, such as "/" or "./", gets an ordinal-based
                // placeholder, for example "unnamed-0003".
                segments.Add("unnamed-" + ordinal.ToString("D4"));
                changed = true;
            }
            var suffix = string.Join("/", segments);
            var safeParent = BoundVirtualPath(parent);
            var path = safeParent + "!/" + suffix;
            // The suffix is cut so the joined path fits 512 characters. At least 16 suffix
            // characters are kept, and the final BoundVirtualPath cut enforces the cap if the
            // parent is very long.
            if (path.Length > MaximumVirtualPathCharacters)
            {
                int keep = Math.Max(16, MaximumVirtualPathCharacters - safeParent.Length - 2);
                suffix = suffix.Substring(0, Math.Min(suffix.Length, keep));
                path = safeParent + "!/" + suffix;
                changed = true;
            }
            // On a collision the path gets "~entry-" plus the ordinal, then "-1", "-2" and so on
            // until the set accepts it. A second "a.zip!/x" at ordinal 3 becomes
            // "a.zip!/x~entry-0003".
            if (usedPaths != null && !usedPaths.Add(path))
            {
                string original = path;
                int suffixNumber = 0;
                do
                {
                    var marker = "~entry-" + ordinal.ToString("D4") + (suffixNumber == 0 ? "" : "-" + suffixNumber.ToString());
                    int keep = Math.Max(1, MaximumVirtualPathCharacters - marker.Length);
                    path = original.Substring(0, Math.Min(original.Length, keep)) + marker;
                    suffixNumber++;
                } while (!usedPaths.Add(path));
                changed = true;
            }
            return BoundVirtualPath(path);
        }

        /// <summary>
        /// Replaces control characters and the characters : * ? " &lt; &gt; | with underscores,
        /// stops after 96 characters, and trims surrounding whitespace. An all-whitespace segment
        /// becomes empty and is dropped by the caller.
        /// </summary>
        private static string SanitizeSegment(string raw, ref bool changed)
        {
            var builder = new StringBuilder(Math.Min(raw == null ? 0 : raw.Length, MaximumVirtualSegmentCharacters));
            string value = raw ?? string.Empty;
            for (int i = 0; i < value.Length && builder.Length < MaximumVirtualSegmentCharacters; i++)
            {
                char character = value[i];
                // char.IsControl already covers NUL, so the explicit NUL test never adds a case.
                if (char.IsControl(character) || character == ':' || character == '*' || character == '?' || character == '"' || character == '<' || character == '>' || character == '|' || character == '\0')
                {
                    builder.Append('_');
                    changed = true;
                }
                else
                {
                    builder.Append(character);
                }
            }
            if (value.Length > MaximumVirtualSegmentCharacters)
                changed = true;
            // Trimming counts as a change, so " a " reports changed while "a" does not.
            string result = builder.ToString().Trim();
            if (!string.Equals(result, builder.ToString(), StringComparison.Ordinal))
                changed = true;
            return result;
        }

        /// <summary>
        /// Final guard for any virtual path: carriage return, line feed and NUL become underscores
        /// and the length is capped at 512. Null becomes empty.
        /// </summary>
        internal static string BoundVirtualPath(string value)
        {
            string safe = (value ?? string.Empty).Replace('\r', '_').Replace('\n', '_').Replace('\0', '_');
            if (safe.Length > MaximumVirtualPathCharacters)
                safe = safe.Substring(0, MaximumVirtualPathCharacters);
            return safe;
        }

        /// <summary>
        /// Makes exception text single-line: line breaks and NUL become spaces, the text is trimmed
        /// and capped at 384 characters. Used for every message that reaches a gap.
        /// </summary>
        internal static string BoundDiagnostic(string value)
        {
            string safe = (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Replace('\0', ' ').Trim();
            return safe.Length <= MaximumDiagnosticCharacters ? safe : safe.Substring(0, MaximumDiagnosticCharacters);
        }

        /// <summary>
        /// Compares a signature at a fixed offset and returns false instead of throwing when the
        /// input is null or too short.
        /// </summary>
        private static bool Matches(byte[] bytes, int offset, params byte[] expected)
        {
            // Written as offset > Length - expected.Length, so no sum is formed that could
            // overflow.
            if (bytes == null || expected == null || offset < 0 || offset > bytes.Length - expected.Length)
                return false;
            for (int i = 0; i < expected.Length; i++)
            {
                if (bytes[offset + i] != expected[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Little-endian 16-bit read that throws InvalidDataException when out of range, which the
        /// ZIP catch blocks turn into malformed-container gaps.
        /// </summary>
        private static ushort ReadUInt16(byte[] bytes, int offset)
        {
            if (bytes == null || offset < 0 || offset > bytes.Length - 2)
                throw new InvalidDataException("A two-byte container field was outside the input.");
            // Bytes 0x34 0x12 read as 0x1234.
            return (ushort)(bytes[offset] | (bytes[offset + 1] << 8));
        }

        private static uint ReadUInt32(byte[] bytes, int offset)
        {
            if (bytes == null || offset < 0 || offset > bytes.Length - 4)
                throw new InvalidDataException("A four-byte container field was outside the input.");
            return bytes[offset] | ((uint)bytes[offset + 1] << 8) | ((uint)bytes[offset + 2] << 16) | ((uint)bytes[offset + 3] << 24);
        }

        private static ulong ReadUInt64(byte[] bytes, int offset)
        {
            if (bytes == null || offset < 0 || offset > bytes.Length - 8)
                throw new InvalidDataException("An eight-byte container field was outside the input.");
            return (ulong)ReadUInt32(bytes, offset) | ((ulong)ReadUInt32(bytes, offset + 4) << 32);
        }

        /// <summary>
        /// Table-driven reflected CRC-32 with initial value 0xFFFFFFFF and a final complement,
        /// matching the values stored in ZIP and gzip. Empty or null input yields 0.
        /// </summary>
        private static uint ComputeCrc32(byte[] bytes)
        {
            uint crc = 0xFFFFFFFFU;
            if (bytes != null)
            {
                for (int i = 0; i < bytes.Length; i++)
                    crc = Crc32Table[(crc ^ bytes[i]) & 0xFF] ^ (crc >> 8);
            }
            return ~crc;
        }

        /// <summary>
        /// Builds the 256-entry table for the reflected polynomial 0xEDB88320, eight shift-and-xor
        /// steps per byte value.
        /// </summary>
        private static uint[] BuildCrc32Table()
        {
            var table = new uint[256];
            for (uint i = 0; i < table.Length; i++)
            {
                var value = i;
                for (int bit = 0; bit < 8; bit++)
                    value = ((value & 1) == 1) ? (0xEDB88320U ^ (value >> 1)) : value >> 1;
                table[i] = value;
            }
            return table;
        }

        /// <summary>
        /// Attaches a continuation to an abandoned analyzer task that reads its Exception, so a
        /// fault after the deadline is observed instead of surfacing as an unobserved task
        /// exception.
        /// </summary>
        private static void ObserveLateTask(Task task)
        {
            if (task == null)
                return;
            task.ContinueWith(completed =>
            {
                try
                {
                    if (completed.IsFaulted)
                        GC.KeepAlive(completed.Exception);
                }
                catch { }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>
        /// Mutable allowances shared across the whole inspection tree: entries and output bytes are
        /// decremented by successful reservations and never refunded. Time is tracked both by its
        /// own stopwatch and by the linked deadline token.
        /// </summary>
        private sealed class InspectionBudget
        {
            /// <summary>
            /// Starts when the budget is created, just after CancelAfter is armed, so both clocks
            /// measure almost the same span.
            /// </summary>
            private readonly Stopwatch _clock = Stopwatch.StartNew();
            private int _entriesRemaining;
            private long _outputRemaining;

            internal ContainerInspectionOptions Options { get; private set; }
            internal CancellationToken ExternalToken { get; private set; }
            internal CancellationToken Token { get; private set; }
            internal TimeSpan Remaining
            {
                get
                {
                    // Clamped so callers never pass a negative delay to Task.Delay.
                    var remaining = Options.Deadline - _clock.Elapsed;
                    return remaining <= TimeSpan.Zero ? TimeSpan.Zero : remaining;
                }
            }

            internal InspectionBudget(ContainerInspectionOptions options, CancellationToken externalToken, CancellationToken token)
            {
                Options = options;
                ExternalToken = externalToken;
                Token = token;
                _entriesRemaining = options.MaximumEntries;
                _outputRemaining = options.MaximumCumulativeOutputBytes;
            }

            /// <summary>
            /// Checks the caller's token first, so an OperationCanceledException from a real caller
            /// cancellation carries that token. A deadline hit carries the linked token.
            /// </summary>
            internal void ThrowIfUnavailable()
            {
                if (ExternalToken.IsCancellationRequested)
                    throw new OperationCanceledException(ExternalToken);
                // The stopwatch check catches an expired deadline even if the timer behind
                // CancelAfter has not fired yet.
                if (Token.IsCancellationRequested || _clock.Elapsed >= Options.Deadline)
                    throw new OperationCanceledException(Token);
            }

            /// <summary>
            /// Throws on cancellation or deadline. Otherwise it deducts count only if it fits
            /// fully: with 5 remaining, a request for 6 fails and leaves 5. Negative counts are
            /// refused.
            /// </summary>
            internal bool TryReserveEntries(int count)
            {
                ThrowIfUnavailable();
                if (count < 0 || count > _entriesRemaining)
                    return false;
                _entriesRemaining -= count;
                return true;
            }

            /// <summary>
            /// Same all-or-nothing rule for output bytes. A request of 0 always succeeds while time
            /// remains.
            /// </summary>
            internal bool TryReserveOutput(long bytes)
            {
                ThrowIfUnavailable();
                if (bytes < 0 || bytes > _outputRemaining)
                    return false;
                _outputRemaining -= bytes;
                return true;
            }
        }

        /// <summary>
        /// Central-directory entries in on-disk order, paired by index with the ZipArchive entries.
        /// </summary>
        private sealed class ZipDirectory
        {
            internal List<ZipDirectoryEntry> Entries;
        }

        /// <summary>
        /// Fields copied from one central-directory record. Sizes and offset are 32-bit, since
        /// ZIP64 sentinels are rejected during parsing.
        /// </summary>
        private sealed class ZipDirectoryEntry
        {
            internal ushort Flags;
            internal ushort CompressionMethod;
            internal uint Crc32;
            internal uint CompressedSize;
            internal uint UncompressedSize;
            internal uint LocalHeaderOffset;
            internal byte[] NameBytes;
            /// <summary>
            /// Bit 0 marks traditional encryption. The 0x2040 mask covers bit 6, strong encryption,
            /// and bit 13, encrypted central directory. Any of them makes the member uninspectable.
            /// </summary>
            internal bool IsEncrypted { get { return (Flags & 0x0001) != 0 || (Flags & 0x2040) != 0; } }
        }

        /// <summary>
        /// Carries the gap kind for a structural or integrity failure. The message is passed
        /// through BoundDiagnostic first, so catch sites can record it directly.
        /// </summary>
        private sealed class ZipInspectionException : Exception
        {
            internal ContainerCoverageGapKind Kind { get; private set; }

            internal ZipInspectionException(ContainerCoverageGapKind kind, string message) : base(BoundedContainerInspector.BoundDiagnostic(message))
            {
                Kind = kind;
            }
        }
    }
}
