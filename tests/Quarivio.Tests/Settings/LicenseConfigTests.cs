/*
 * Checks how LicenseConfig reads machine provisioning by swapping its static registry Reader for
 * an in-memory fake. Keys serves two keys, a configuration key and its Secrets subkey, each with a
 * snapshot of values and ACL. One test shows a complete staging provisioning with a loopback
 * authority driving the license and fleet URLs. The other shows that a user-writable key, an
 * unfinished provisioning or a noncanonical production authority leave nothing configured. The
 * noncanonical production case is still recognised as a migration source. Each test restores the
 * previous Reader afterwards.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using Microsoft.Win32;
using Quarivio.Core;
using Xunit;

namespace Quarivio.Tests.Settings
{
    /// <summary>
    /// Tests in the same xUnit collection do not run in parallel with each other. That matters
    /// because they all replace the static LicenseConfig.Reader.
    /// </summary>
    [Collection("Settings")]
    public class LicenseConfigTests : IDisposable
    {
        private const string Generation = "0f8e6a2c-3b1d-4c5e-9f70-123456789abc";
        private const string Key = "DFX-1A2B-3C4D-5E6F-7A8B";
        /// <summary>
        /// xUnit creates a new instance for each test, so each test saves the reader in place and
        /// Dispose puts it back.
        /// </summary>
        private readonly IProvisioningRegistryReader _previous = LicenseConfig.Reader;

        public void Dispose() => LicenseConfig.Reader = _previous;

        /// <summary>The two provisioning keys as the writer leaves them, held in memory.</summary>
        private sealed class Keys : IProvisioningRegistryReader
        {
            /// <summary>
            /// Values of the configuration key and of its Secrets subkey. Int values are served as
            /// DWORD and everything else as a string.
            /// </summary>
            public readonly Dictionary<string, object> Config = new Dictionary<string, object>();
            public readonly Dictionary<string, object> Secrets = new Dictionary<string, object>();
            /// <summary>
            /// When set, the Users group gets full control of the configuration key instead of read
            /// access.
            /// </summary>
            public bool UsersMayWrite;

            public bool Is64BitOperatingSystem => false;

            public ProvisioningProbeResult ProbeAnyValue(RegistryView view, string subKeyPath, IEnumerable<string> valueNames)
                => ProvisioningProbeResult.Missing;

            public bool TryReadKey(RegistryView view, string subKeyPath, IEnumerable<string> valueNames, out ProvisioningKeySnapshot snapshot)
            {
                // The subkey path decides which dictionary and which ACL apply.
                bool secrets = subKeyPath.EndsWith(@"\Secrets", StringComparison.Ordinal);
                // The well-known LocalSystem SID owns both keys with full control. Protected
                // access rules mean no inherited rules apply.
                var acl = new ProvisioningAclSnapshot { OwnerSid = "S-1-5-18", AreAccessRulesProtected = true };
                acl.AccessRules.Add(new ProvisioningAccessRuleSnapshot { Sid = "S-1-5-18", Rights = RegistryRights.FullControl, AccessType = AccessControlType.Allow });
                // Only the configuration key also grants the built-in Users group, read-only
                // unless UsersMayWrite is set.
                if (!secrets)
                    acl.AccessRules.Add(new ProvisioningAccessRuleSnapshot
                    {
                        Sid = "S-1-5-32-545",
                        Rights = UsersMayWrite ? RegistryRights.FullControl : RegistryRights.ExecuteKey,
                        AccessType = AccessControlType.Allow
                    });
                // The same ACL is reported before and after the read, so no ACL change appears
                // during reading.
                snapshot = new ProvisioningKeySnapshot { BeforeAcl = acl, AfterAcl = acl };
                foreach (var pair in secrets ? Secrets : Config)
                    snapshot.Values[pair.Key] = new ProvisioningRegistryValue
                    {
                        Kind = pair.Value is int ? RegistryValueKind.DWord : RegistryValueKind.String,
                        Value = pair.Value
                    };
                // Every requested key is reported as present.
                return true;
            }
        }

        /// <summary>
        /// Builds a finished provisioning. The configuration key holds the authority, environment,
        /// unattended flag and completion flag, the secrets key holds the license key, and both
        /// carry the same generation.
        /// </summary>
        private static Keys Provisioned(string environment, string authority)
        {
            var keys = new Keys();
            keys.Config["LicenseAuthorityUrl"] = authority;
            keys.Config["DeploymentEnvironment"] = environment;
            keys.Config["UnattendedActivation"] = 1;
            keys.Config["ProvisioningGeneration"] = Generation;
            keys.Config["ProvisioningComplete"] = 1;
            keys.Secrets["LicenseKey"] = Key;
            keys.Secrets["ProvisioningGeneration"] = Generation;
            return keys;
        }

        [Fact]
        public void AStagingProvisioningPointsTheClientAtItsLoopbackAuthority()
        {
            // A staging environment with a loopback http authority is accepted and used for both
            // the license and the fleet URL.
            LicenseConfig.Reader = Provisioned("Staging", "http://127.0.0.1:8843");

            Assert.Equal("http://127.0.0.1:8843", LicenseConfig.GetActiveLicenseServerUrl());
            Assert.Equal("http://127.0.0.1:8843", LicenseConfig.GetActiveFleetServiceUrl());
            Assert.True(LicenseConfig.IsStagingProvisioning());
            Assert.True(LicenseConfig.IsUnattendedActivationRequested());
            Assert.Equal(Key, LicenseConfig.ReadProvisionedLicenseKey());
            Assert.True(LicenseConfig.TryGetActiveLicenseAuthorityBinding(out _, out string environment, out string generation));
            Assert.Equal("Staging", environment);
            Assert.Equal(Generation, generation);
            // Staging provisioning does not turn on local-only mode.
            Assert.False(LicenseConfig.AllowLocalOnlyMode);
        }

        [Fact]
        public void UntrustedIncompleteOrNoncanonicalProvisioningConfiguresNothing()
        {
            Keys writable = Provisioned("Staging", "http://127.0.0.1:8843");
            // Users able to write the configuration key make it untrusted, so no URL is returned.
            writable.UsersMayWrite = true;
            LicenseConfig.Reader = writable;
            Assert.Equal(string.Empty, LicenseConfig.GetActiveLicenseServerUrl());

            Keys open = Provisioned("Staging", "http://127.0.0.1:8843");
            // With ProvisioningComplete set to 0 the provisioning is unfinished and the license
            // key is not handed out.
            open.Config["ProvisioningComplete"] = 0;
            LicenseConfig.Reader = open;
            Assert.Equal(string.Empty, LicenseConfig.ReadProvisionedLicenseKey());

            // Production with an authority other than the canonical one yields no active URL. The
            // key is still recognised as a retired-authority migration source that carries its
            // generation.
            Keys retired = Provisioned("Production", "https://retired.example");
            LicenseConfig.Reader = retired;
            Assert.Equal(string.Empty, LicenseConfig.GetActiveLicenseServerUrl());
            Assert.True(LicenseConfig.HasTrustedNoncanonicalProductionAuthority());
            Assert.True(LicenseConfig.TryReadRetiredLocalAuthorityMigrationState(out var state));
            Assert.Equal(RetiredLocalAuthorityMigrationStateKind.ExactSource, state.Kind);
            Assert.Equal(Generation, state.SourceGeneration);
        }
    }
}
