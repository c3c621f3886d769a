/*
 * Opens a scanner input file for reading and records the identity of the opened handle, so later
 * checks can detect that the file behind the path was swapped during analysis. Open performs the
 * opening and the capture together and disposes the stream on any failure.
 * VerifyOpenHandleIdentity then compares the handle against the captured identity until Dispose
 * closes it.
 */
using System;
using System.IO;

namespace Quarivio.Core
{
    /// <summary>
    /// Keeps a scanner input open with read/write/delete sharing and an open-handle identity
    /// comparison, so a swap of the observed file can be detected while the handle is held.
    /// </summary>
    internal sealed class ScannerFileReadLease : IDisposable
    {
        /// <summary>
        /// Write and delete sharing let other processes keep changing or removing the file while it
        /// is held. The identity check, not a lock, is what detects such changes.
        /// </summary>
        internal const FileShare ShareMode = FileShare.Read | FileShare.Write | FileShare.Delete;

        private readonly RemediationFileIdentity _openedIdentity;
        private bool _disposed;

        internal FileStream Stream { get; }

        internal RemediationFileIdentity CapturedIdentity
        {
            // Returns the result of CloneFileIdentity on each read instead of the stored field
            // itself.
            get { return RemediationSafety.CloneFileIdentity(_openedIdentity); }
        }

        private ScannerFileReadLease(FileStream stream, RemediationFileIdentity openedIdentity)
        {
            Stream = stream ?? throw new ArgumentNullException(nameof(stream));
            _openedIdentity = openedIdentity
                ?? throw new ArgumentNullException(nameof(openedIdentity));
        }

        internal static ScannerFileReadLease Open(string path, int bufferSize, FileOptions options)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Scanner input path is required.", nameof(path));
            if (bufferSize <= 0) throw new ArgumentOutOfRangeException(nameof(bufferSize));

            // Resolved once, so the stream and the identity capture both use the same absolute
            // path.
            string fullPath = Path.GetFullPath(path);
            FileStream stream = null;
            try
            {
                // The handle itself carries the share contract, so there is no separate Exists
                // probe: opening is the atomic read lease + identity capture.
                stream = new FileStream(
                    fullPath,
                    FileMode.Open,
                    FileAccess.Read,
                    ShareMode,
                    bufferSize,
                    options);

                if (!RemediationSafety.TryCaptureOpenFileIdentity(
                        stream,
                        fullPath,
                        out RemediationFileIdentity identity,
                        out string error))
                {
                    // Thrown inside the try, so the catch below closes the just-opened stream
                    // before rethrowing.
                    throw new IOException("Scanner input identity could not be captured: " + error);
                }

                return new ScannerFileReadLease(stream, identity);
            }
            catch
            {
                // Stream is still null if the FileStream constructor itself threw.
                stream?.Dispose();
                throw;
            }
        }

        internal void VerifyOpenHandleIdentity()
        {
            // Once disposed, the handle is gone, so there is nothing to compare against.
            if (_disposed) throw new ObjectDisposedException(nameof(ScannerFileReadLease));

            if (!RemediationSafety.MatchesOpenFile(Stream, _openedIdentity, out string mismatch))
            {
                throw new IOException(
                    "Scanner input identity changed during analysis: " + mismatch);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set before the stream is disposed, so repeated Dispose calls return
            // early.
            _disposed = true;
            Stream.Dispose();
        }
    }
}
