namespace Quarivio.Core
{
    /// <summary>
    /// A PBKDF2-SHA256 password record: the random salt, the derived hash and the work factor
    /// it was derived with. It holds no password.
    /// </summary>
    public sealed class AdminCredentialBlob
    {
        public byte[] Salt { get; set; }
        public byte[] Hash { get; set; }
        public int Iterations { get; set; }
    }
}
