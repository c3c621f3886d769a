/*
 * Carries a FileAnalysisFailureReason alongside an IOException message and optional inner
 * exception; HeuristicAnalyzer.Analyze catches it and reports the reason.
 */
using System;
using System.IO;

namespace Quarivio.Core
{
    public sealed class FileAnalysisException : IOException
    {
        public FileAnalysisFailureReason Reason { get; }

        internal FileAnalysisException(
            FileAnalysisFailureReason reason,
            string message,
            Exception inner = null)
            : base(message, inner)
        {
            Reason = reason;
        }
    }
}
