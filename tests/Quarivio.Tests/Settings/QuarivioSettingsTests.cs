/*
 * Tests how QuarivioSettings publishes its static shared state. Each test instance points the
 * settings at its own temporary product root through UseProductRoot, so every write lands in a
 * throwaway folder that Dispose deletes. The tests drive Update, SnapshotCurrent with its
 * generation number, the conditional TryUpdateAndCommit methods and the Changed event. They check
 * that refused, throwing or unwritable commits leave Current unchanged. The "Settings" collection
 * stops xUnit from running these tests in parallel with others in that collection, which matters
 * because they share static state.
 */
using System;
using System.IO;
using Quarivio.Core;
using Xunit;

namespace Quarivio.Tests.Settings
{
    [Collection("Settings")]
    public class QuarivioSettingsTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens. xUnit builds a new class instance
        /// for each test, so each test gets a distinct folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "quarivio-settings-" + Guid.NewGuid().ToString("N"));

        public QuarivioSettingsTests()
        {
            Directory.CreateDirectory(_root);
            // This runs before each test body, so every settings read and write in the test
            // resolves under this folder. The tests expect defaults here, such as FirewallProfile
            // "Home" and an empty LicenseKey.
            QuarivioSettings.UseProductRoot(_root);
        }

        public void Dispose()
        {
            // Cleanup failures are swallowed so that a locked or already-removed folder cannot
            // fail an otherwise passing test.
            try { Directory.Delete(_root, true); } catch { }
        }

        [Fact]
        public void UpdatePublishesTheChangeUnderANewGenerationAndSnapshotsAreCopies()
        {
            // Counts Changed raises. The test requires exactly one raise for one Update.
            int changed = 0;
            EventHandler onChanged = (s, e) => changed++;
            QuarivioSettings.Changed += onChanged;
            try
            {
                QuarivioSettings before = QuarivioSettings.SnapshotCurrent(out long g0);
                // The first snapshot must still show the default profile. It is checked again at
                // the end to prove that later updates did not reach it.
                Assert.Equal("Home", before.FirewallProfile);

                QuarivioSettings.Update(s => s.FirewallProfile = "Public");

                Assert.Equal("Public", QuarivioSettings.Current.FirewallProfile);
                QuarivioSettings after = QuarivioSettings.SnapshotCurrent(out long g1);
                // The test only requires the generation to grow, not to grow by exactly one.
                Assert.True(g1 > g0);
                Assert.Equal(1, changed);
                // A snapshot is the caller's own copy; changing it changes nothing published.
                after.FirewallProfile = "Domain";
                // Adding to the snapshot's ManagedFieldsSet must not appear in Current. The
                // snapshot therefore has to hold its own set, not share the published one.
                after.ManagedFieldsSet.Add("RealTimeEnabled");
                Assert.Equal("Public", QuarivioSettings.Current.FirewallProfile);
                Assert.Empty(QuarivioSettings.Current.ManagedFieldsSet);
                Assert.Equal("Home", before.FirewallProfile);
            }
            finally
            {
                // Changed is static, so a handler left subscribed would keep counting during later
                // tests.
                QuarivioSettings.Changed -= onChanged;
            }
        }

        [Fact]
        public void ACommitAgainstAStaleGenerationIsRefusedAndChangesNothing()
        {
            // The generation is captured first, and then Update publishes a change. That ordering
            // leaves the captured number out of date.
            QuarivioSettings.SnapshotCurrent(out long stale);
            QuarivioSettings.Update(s => s.DnsProtectionEnabled = false);

            bool committed = QuarivioSettings.TryUpdateAndCommitIfGeneration(
                stale, s => s.DnsProtectionEnabled = true, out string error);

            // The refused commit must report an error, and DnsProtectionEnabled must stay false as
            // Update set it. The mutator's true value is never applied.
            Assert.False(committed);
            Assert.False(string.IsNullOrEmpty(error));
            Assert.False(QuarivioSettings.Current.DnsProtectionEnabled);
        }

        [Fact]
        public void ACommitThatThrowsOrCannotBeWrittenIsNotPublished()
        {
            // The mutator changes LicenseKey and then throws. The exception message must come back
            // as the error, and the partial change must be thrown away.
            bool thrown = QuarivioSettings.TryUpdateAndCommit(s =>
            {
                s.LicenseKey = "DFX-0000-0000-0000-0000";
                throw new InvalidOperationException("source changed");
            }, out string thrownError);
            Assert.False(thrown);
            Assert.Equal("source changed", thrownError);
            Assert.Equal(string.Empty, QuarivioSettings.Current.LicenseKey);

            // A file where the settings folder belongs makes the protected write fail.
            File.WriteAllText(Path.Combine(_root, "Settings"), "not a folder");
            // The mutator succeeds here, but the commit must still fail because the write cannot
            // complete. AcceptRemoteSupport stays false.
            bool written = QuarivioSettings.TryUpdateAndCommit(s => s.AcceptRemoteSupport = true, out string writeError);
            Assert.False(written);
            Assert.False(string.IsNullOrEmpty(writeError));
            Assert.False(QuarivioSettings.Current.AcceptRemoteSupport);
        }

        [Fact]
        public void TokenAuthorityBindingIsEitherEmptyOrALabelWithACanonicalGeneration()
        {
            var s = QuarivioSettings.SnapshotCurrent(out _);
            // A default snapshot passes the shape check.
            Assert.True(QuarivioSettings.IsLicenseTokenAuthorityProvenanceShapeValid(s));

            s.LicenseTokenAuthorityProvenance = "symelix-production-v1";
            s.LicenseTokenAuthorityGeneration = "0f8e6a2c-3b1d-4c5e-9f70-123456789abc";
            // A lowercase label with hyphens, paired with a lowercase hyphenated GUID, passes.
            Assert.True(QuarivioSettings.IsLicenseTokenAuthorityProvenanceShapeValid(s));

            s.LicenseTokenAuthorityGeneration = "0F8E6A2C-3B1D-4C5E-9F70-123456789ABC";
            // The same GUID in uppercase fails. Guid.ToString("D") produces lowercase, so only
            // that exact form counts as canonical.
            Assert.False(QuarivioSettings.IsLicenseTokenAuthorityProvenanceShapeValid(s));
            s.LicenseTokenAuthorityGeneration = string.Empty;
            // A label with no generation fails, so the two fields must be set or empty together.
            Assert.False(QuarivioSettings.IsLicenseTokenAuthorityProvenanceShapeValid(s));
            s.LicenseTokenAuthorityProvenance = "Production Label";
            s.LicenseTokenAuthorityGeneration = Guid.NewGuid().ToString("D");
            // A label with a space and capitals fails even when the generation is canonical.
            Assert.False(QuarivioSettings.IsLicenseTokenAuthorityProvenanceShapeValid(s));
        }
    }
}
