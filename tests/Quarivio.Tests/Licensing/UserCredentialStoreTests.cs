/*
 * Drives UserCredentialStore through account creation, sign-in, device binding, lockout and a
 * damaged vault. Each store is built over the same temp folder with a device id callback. A fresh
 * Store instance sees accounts written by an earlier one, so the state lives in the folder and not
 * in the object. The first successful sign-in binds the account to the caller's device id, and a
 * different id then gets HwidMismatch.
 */
using System;
using System.IO;
using Quarivio.Core;
using Xunit;

namespace Quarivio.Tests.Licensing
{
    public sealed class UserCredentialStoreTests : IDisposable
    {
        private const string Password = "correct horse battery staple";
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "quarivio-vault-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch { }
        }

        /// <summary>
        /// The default id is device-a; passing another id stands for signing in from a second
        /// machine against the same vault folder.
        /// </summary>
        private UserCredentialStore Store(string hwid = "v2:device-a") => new UserCredentialStore(_dir, () => hwid);

        [Fact]
        public void CreatedAccountSignsInWithItsPasswordAndIsRefusedWithAWrongOne()
        {
            var store = Store();
            Assert.True(store.CreateUser("alice", Password, UserRole.EndUser));

            var wrong = store.VerifyDetailed("alice", Password + "!");
            Assert.Equal(LoginVerifyResult.InvalidCredentials, wrong.Result);
            Assert.Null(wrong.User);

            // A new instance on the same folder succeeds, and ClaimedThisLogin shows that this
            // sign-in is the one that bound the account to device-a.
            var right = Store().VerifyDetailed("alice", Password);
            Assert.Equal(LoginVerifyResult.Success, right.Result);
            Assert.Equal("alice", right.User.Username);
            Assert.True(right.ClaimedThisLogin);
            Assert.Equal("v2:device-a", right.User.BoundHwid);
        }

        [Fact]
        public void AnAccountBoundToOneDeviceIsRefusedOnAnother()
        {
            Assert.True(Store("v2:device-a").CreateUser("bob", Password, UserRole.EndUser));
            Assert.Equal(LoginVerifyResult.Success, Store("v2:device-a").VerifyDetailed("bob", Password).Result);

            Assert.Equal(LoginVerifyResult.HwidMismatch, Store("v2:device-b").VerifyDetailed("bob", Password).Result);
        }

        [Fact]
        public void RepeatedWrongPasswordsLockTheAccountUntilUnlocked()
        {
            var store = Store();
            Assert.True(store.CreateUser("carol", Password, UserRole.EndUser));
            // Exactly MaximumFailedAttempts wrong passwords each return InvalidCredentials. The
            // next attempt returns AccountLocked even with the right password, until UnlockUser
            // clears the lock.
            for (int i = 0; i < UserCredentialStore.MaximumFailedAttempts; i++)
                Assert.Equal(LoginVerifyResult.InvalidCredentials, store.VerifyDetailed("carol", "wrong password here").Result);

            Assert.Equal(LoginVerifyResult.AccountLocked, store.VerifyDetailed("carol", Password).Result);
            Assert.True(store.UnlockUser("carol"));
            Assert.Equal(LoginVerifyResult.Success, store.VerifyDetailed("carol", Password).Result);
        }

        [Fact]
        public void DuplicateNamesShortPasswordsAndUntrustedRememberedSignInsAreRefused()
        {
            var store = Store();
            Assert.True(store.CreateUser("Dave", Password, UserRole.EndUser));
            // Names are compared without regard to case, so dave collides with Dave.
            Assert.False(store.CreateUser("dave", Password, UserRole.EndUser));
            // The 9-character password "too short" is refused, and no account is left behind.
            Assert.False(store.CreateUser("erin", "too short", UserRole.EndUser));
            Assert.False(store.UserExists("erin"));

            // A remembered sign-in with the right password is still refused unless its record was
            // flagged trusted.
            Assert.Equal(LoginVerifyResult.InvalidCredentials, store.VerifyRemembered("Dave", Password, isTrusted: false).Result);
            Assert.Equal(LoginVerifyResult.Success, store.VerifyRemembered("Dave", Password, isTrusted: true).Result);
        }

        [Fact]
        public void ADamagedVaultMakesTheStoreUnavailableRatherThanEmpty()
        {
            var store = Store();
            Assert.True(store.CreateUser("frank", Password, UserRole.EndUser));
            // Overwriting credentials.vault with broken JSON must make the store unavailable
            // instead of empty. Sign-in then reports StoreUnavailable, and creating the same name
            // again is refused.
            File.WriteAllText(Path.Combine(_dir, "credentials.vault"), "{ not json");

            Assert.False(store.IsAvailable);
            Assert.Equal(LoginVerifyResult.StoreUnavailable, store.VerifyDetailed("frank", Password).Result);
            Assert.False(store.CreateUser("frank", Password, UserRole.EndUser));
        }
    }
}
