namespace Quarivio.Core
{
    /// <summary>
    /// Identity of one file object as it was seen through an open handle: the volume serial and
    /// file index name the object, and the length and last write time name its content version.
    /// </summary>
    public sealed class RemediationFileIdentity
    {
        public string FullPath { get; internal set; }
        public uint VolumeSerialNumber { get; internal set; }
        public ulong FileIndex { get; internal set; }
        public long Length { get; internal set; }
        public long LastWriteFileTimeUtc { get; internal set; }
    }
}
