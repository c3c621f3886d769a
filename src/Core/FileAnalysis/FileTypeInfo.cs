/*
 * Describes one known file type: its extension, MIME type, description and category, the magic
 * bytes and the offset where they are expected, and whether it is flagged dangerous. String
 * members start empty.
 */
namespace Quarivio.Core.FileAnalysis
{
    public class FileTypeInfo
    {
        public string Extension { get; set; }
        public string MimeType { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public byte[] MagicBytes { get; set; }
        public int MagicOffset { get; set; }
        public bool IsDangerous { get; set; }

        public FileTypeInfo()
        {
            Extension = string.Empty;
            MimeType = string.Empty;
            Description = string.Empty;
            Category = string.Empty;
        }
    }
}
