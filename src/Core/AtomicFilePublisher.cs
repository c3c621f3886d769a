using System;
using System.IO;

namespace Quarivio.Core
{
    /// <summary>
    /// Publishes a fully written candidate file in one filesystem step. The caller's validate
    /// callback runs immediately before the step, so the layout it checks (same directory,
    /// regular files, backup slot free) is the one the move or replace acts on.
    /// </summary>
    internal static class AtomicFilePublisher
    {
        /// <summary>ERROR_UNABLE_TO_REMOVE_REPLACED: File.Replace changed nothing.</summary>
        private const int ErrorUnableToRemoveReplaced = 1175;

        /// <summary>
        /// Moves candidate to a destination that must not exist yet; an existing destination is
        /// never overwritten.
        /// </summary>
        internal static void MoveNew(string candidate, string destination, Action validate)
        {
            RequirePaths(candidate, destination);
            validate?.Invoke();
            File.Move(candidate, destination, overwrite: false);
        }

        /// <summary>
        /// Swaps candidate in place of an existing destination without keeping the old content.
        /// </summary>
        internal static void ReplaceExisting(string candidate, string destination, Action validate)
        {
            RequirePaths(candidate, destination);
            validate?.Invoke();
            File.Replace(candidate, destination, null, ignoreMetadataErrors: true);
        }

        /// <summary>
        /// Swaps candidate in place of an existing destination and keeps the old content at
        /// backup, so the caller can roll back.
        /// </summary>
        internal static void ReplaceExistingWithBackup(string candidate, string destination, string backup, Action validate)
        {
            RequirePaths(candidate, destination);
            if (string.IsNullOrWhiteSpace(backup))
                throw new ArgumentException("A backup path is required.", nameof(backup));
            validate?.Invoke();
            File.Replace(candidate, destination, backup, ignoreMetadataErrors: true);
        }

        /// <summary>
        /// True for the Windows failure where the replaced file could not be removed. In that case
        /// the candidate, destination and backup are all left as they were, so the caller may
        /// retry with a fresh candidate.
        /// </summary>
        internal static bool IsUnableToRemoveReplaced(IOException error)
        {
            if (error == null) return false;
            int hresult = error.HResult;
            // HRESULT_FROM_WIN32: facility 7 in the high word, the Win32 code in the low word.
            return hresult == unchecked((int)0x80070000 | ErrorUnableToRemoveReplaced);
        }

        private static void RequirePaths(string candidate, string destination)
        {
            if (string.IsNullOrWhiteSpace(candidate))
                throw new ArgumentException("A candidate path is required.", nameof(candidate));
            if (string.IsNullOrWhiteSpace(destination))
                throw new ArgumentException("A destination path is required.", nameof(destination));
        }
    }
}
