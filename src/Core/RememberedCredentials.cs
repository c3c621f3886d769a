namespace Quarivio.Core
{
    /// <summary>
    /// A remembered sign-in as RememberMeStore.LoadCredentials reads it back. IsTrusted is true
    /// only when the record was saved on this same device.
    /// </summary>
    public sealed class RememberedCredentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool IsTrusted { get; set; }
        public bool HasPassword => !string.IsNullOrEmpty(Password);
    }
}
