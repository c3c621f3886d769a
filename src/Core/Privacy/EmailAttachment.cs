namespace Quarivio.Core.Privacy
{
    /// <summary>
    /// A MIME part sent as an attachment. Size is the length of the part's encoded content;
    /// IsDangerous is set from the file extension.
    /// </summary>
    public sealed class EmailAttachment
    {
        public string FileName { get; set; } = string.Empty;
        public string ContentType { get; set; } = string.Empty;
        public string Encoding { get; set; } = string.Empty;
        public int Size { get; set; }
        public bool IsDangerous { get; set; }
    }
}
