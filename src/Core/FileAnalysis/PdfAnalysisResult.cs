/*
 * Result types filled by PdfAnalyzer. PdfObject holds one parsed object's number, type label,
 * dictionary properties, retained stream bytes and JavaScript and action flags. PdfAnalysisResult
 * collects the objects with the page count, feature flags, findings, risk score and incompleteness
 * details. Constructors leave no string, list, dictionary or array null.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Quarivio.Core.FileAnalysis
{
    public class PdfObject
    {
        public int ObjectNumber { get; set; }
        public string Type { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        /// <summary>
        /// Decoded bytes when one supported filter applied, otherwise raw or partially decoded
        /// bytes, capped to a retained prefix. StreamIsTruncated and IncompleteReason say why the
        /// data is partial.
        /// </summary>
        public byte[] Stream { get; set; }
        public bool HasJavaScript { get; set; }
        public bool HasAction { get; set; }
        public bool StreamIsTruncated { get; set; }
        public string IncompleteReason { get; set; }

        public PdfObject()
        {
            Type = string.Empty;
            Properties = new Dictionary<string, string>();
            Stream = new byte[0];
            IncompleteReason = string.Empty;
        }
    }

    public class PdfAnalysisResult
    {
        public List<PdfObject> Objects { get; set; }
        public int PageCount { get; set; }
        public bool HasJavaScript { get; set; }
        public bool HasEmbeddedFile { get; set; }
        public bool HasAutoAction { get; set; }
        public List<string> SuspiciousElements { get; set; }
        public double RiskScore { get; set; }
        public bool IsIncomplete { get; set; }
        public string IncompleteReason { get; set; }
        /// <summary>
        /// Set from the input length before the size limit is applied, so an oversize input still
        /// reports its true length.
        /// </summary>
        public long InputBytes { get; set; }
        public int DerivedBytesAnalyzed { get; set; }

        public PdfAnalysisResult()
        {
            Objects = new List<PdfObject>();
            SuspiciousElements = new List<string>();
            IncompleteReason = string.Empty;
        }
    }
}
