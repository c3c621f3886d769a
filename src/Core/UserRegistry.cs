/*
 * Declares data shapes for user accounts, login outcomes and elevation outcomes, plus an exception
 * for an unavailable credential store; apart from those constructors, nothing here holds logic
 * beyond property storage.
 */
using System;
using System.Security.Cryptography;

namespace Quarivio.Core
{
    /// <summary>
    /// Pairs a salt, hash and iteration count, the same shape AdminCredentialBlob carries, with
    /// role, lockout and hardware-binding fields.
    /// </summary>
    public class UserAccount
    {
        public string Username { get; set; }
        public byte[] Salt { get; set; }
        public byte[] Hash { get; set; }
        public int Iterations { get; set; }
        public UserRole Role { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime LastLoginAt { get; set; }
        public long FailedAttempts { get; set; }
        public bool IsLocked { get; set; }
        public string BoundHwid { get; set; }
        public DateTime ClaimedAt { get; set; }
        public bool SharedCredential { get; set; }
    }
    public class LoginAttempt
    {
        public LoginVerifyResult Result { get; set; }
        public UserAccount User { get; set; }
        public bool ClaimedThisLogin { get; set; }
        public string Detail { get; set; }
    }

    /// <summary>
    /// Internal, so only this assembly can build or read elevation results.
    /// </summary>
    internal sealed class ElevationVerification
    {
        public ElevationVerifyResult Result { get; set; }
        public string Username { get; set; }
        public UserRole Role { get; set; }
        public string BoundHwid { get; set; }
        public string Detail { get; set; }
    }

    /// <summary>
    /// Derives from InvalidOperationException, so handlers that catch that base type also catch
    /// this one.
    /// </summary>
    public sealed class CredentialStoreUnavailableException : InvalidOperationException
    {
        public CredentialStoreUnavailableException(string message) : base(message) { }

        public CredentialStoreUnavailableException(string message, Exception inner) : base(message, inner) { }
    }
}
