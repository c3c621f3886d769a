/*
 * Runs the license client against LicenseServerStandIn on loopback and expects both key activation
 * and startup admission to end refused with the server's RefusalReason. The constructor points
 * settings at a fresh temp product root, adds the server's self-signed certificate to the current
 * user's Root store, starts the server, and swaps LicenseConfig.Reader for a provisioning reader
 * that names it. Dispose puts the reader back first, then stops the server, removes the
 * certificate and deletes the folder. LicenseConfig.Reader and QuarivioSettings are process-wide,
 * so the class joins the Settings collection and does not run in parallel with the other tests in
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Quarivio;
using Quarivio.Core;
using Quarivio.Stubs.LicenseServer;
using Xunit;

namespace Quarivio.Tests.Licensing
{
    /// <summary>
    /// Activation and startup admission against the refusing licensing stand-in on 127.0.0.1.
    /// The client accepts a staging authority on a free port only over HTTPS, so the stand-in's
    /// self-signed loopback certificate is trusted for the current user while the test runs.
    /// </summary>
    [Collection("Settings")]
    public sealed class LicenseStandInTests : IDisposable
    {
        /// <summary>
        /// StagingKeys writes this value into both the config key and the secrets key, so the two
        /// halves of the provisioning agree.
        /// </summary>
        private const string Generation = "0f8e6a2c-3b1d-4c5e-9f70-123456789abc";
        private const string Key = "DFX-1A2B-3C4D-5E6F-7A8B";
        private const string DeviceId = "device-0001";
        /// <summary>
        /// Each instance gets its own product root under the temp folder, which Dispose removes
        /// again.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "quarivio-licensing-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured when the instance is built, so Dispose can restore whatever reader was
        /// installed before.
        /// </summary>
        private readonly IProvisioningRegistryReader _previousReader = LicenseConfig.Reader;
        private readonly X509Certificate2 _certificate = LicenseServerStandIn.CreateLoopbackCertificate();
        private readonly X509Certificate2 _trusted;
        private readonly LicenseServerStandIn _server;

        public LicenseStandInTests()
        {
            Directory.CreateDirectory(_root);
            QuarivioSettings.UseProductRoot(_root);
            // The store receives a separate copy loaded from the raw bytes, which holds only the
            // public certificate; keeping this copy lets Dispose remove the same entry.
            _trusted = X509CertificateLoader.LoadCertificate(_certificate.RawData);
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(_trusted);
            }
            _server = LicenseServerStandIn.Start(_certificate);
            // BaseUrl is known only after Start has run, so the reader is built last.
            LicenseConfig.Reader = new StagingKeys(_server.BaseUrl);
        }

        public void Dispose()
        {
            LicenseConfig.Reader = _previousReader;
            _server.Dispose();
            // The certificate removal and the directory deletion each have their own try, so a
            // failure in one does not skip the other. The reader and the server are undone before
            // both of them.
            try
            {
                using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Remove(_trusted);
                }
            }
            catch { }
            try { Directory.Delete(_root, true); } catch { }
        }

        [Fact]
        public async Task ActivationOfAKeyEndsRefused()
        {
            // The lookup is retried for up to 20 seconds because the first handshakes may fail
            // while the new root is not yet picked up. A null at the deadline then fails the
            // NotNull check.
            LicenseInfo info = await LookupWithinAsync(TimeSpan.FromSeconds(20));

            Assert.NotNull(info);
            Assert.False(info.Granted);
            Assert.Equal(LicenseServerStandIn.RefusalReason, info.Reason);
            // Operations records the paths the server was asked for, which shows the refusal came
            // through the info endpoint.
            Assert.Contains("/v1/license/info", _server.Operations);
        }

        [Fact]
        public async Task StartupAdmissionEndsRefusedAndTheSessionIsNotAdmitted()
        {
            // A stored token without the protection prefix is read as it stands (no DPAPI here),
            // so startup verifies it with the authority on /license/verify.
            QuarivioSettings.Update(s => { s.LicenseKey = Key; s.LicenseToken = new string('A', 43); });

            // Caps the whole bootstrap at 30 seconds, so a stalled handshake ends the test instead
            // of hanging it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            LicenseResult result = await new LicenseClient().ValidateExistingOrBootstrapAsync(
                null, timeout.Token, null, "alice", DeviceId, null);

            Assert.Equal(LicenseStatus.Rejected, result.Status);
            Assert.Equal(LicenseServerStandIn.RefusalReason, result.Reason);
            Assert.Contains("/v1/license/verify", _server.Operations);
            // App's admission rule (App.ClassifyCompletedStartupOutcome forwards to AppRules, which
            // loads without WPF) admits nothing for a refusal.
            Assert.Equal(CompletedStartupAdmissionAction.ResetAndReenroll,
                AppRules.ClassifyCompletedStartupOutcome(result, graceStillValid: false));
        }

        [Fact]
        public void AProductionInstallAsksTheCanonicalAuthorityForUpdates()
        {
            // A Production provisioning that names the canonical URL shows the update endpoint is
            // built from that authority plus the given path. Dispose still restores the original
            // reader afterwards.
            LicenseConfig.Reader = new StagingKeys(LicenseConfig.CanonicalProductionLicenseAuthorityUrl, "Production");

            Assert.Equal(LicenseConfig.CanonicalProductionLicenseAuthorityUrl + "/v1/updates/pending",
                UpdateService.RequireFirstPartyUpdateEndpoint("/v1/updates/pending").AbsoluteUri);
        }

        /// <summary>
        /// The platform rereads the user's trusted roots only every few seconds, so a first
        /// lookup may still fail the handshake; it is retried until the deadline.
        /// </summary>
        private static async Task<LicenseInfo> LookupWithinAsync(TimeSpan deadline)
        {
            // The deadline is an absolute UTC instant. The loop returns the first non-null info,
            // or the null from the last try once the instant has passed, and waits one second
            // between tries.
            DateTime until = DateTime.UtcNow + deadline;
            while (true)
            {
                LicenseInfo info = await new LicenseClient().LookupKeyAsync(Key, DeviceId);
                if (info != null || DateTime.UtcNow >= until) return info;
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        }

        /// <summary>A complete, protected provisioning (Staging unless told otherwise) that names the given authority.</summary>
        private sealed class StagingKeys : IProvisioningRegistryReader
        {
            /// <summary>
            /// Values for the main provisioning key. TryReadKey writes the int entry as a DWORD and
            /// the others as strings.
            /// </summary>
            private readonly Dictionary<string, object> _config = new Dictionary<string, object>();
            private readonly Dictionary<string, object> _secrets = new Dictionary<string, object>();

            public StagingKeys(string authority, string environment = "Staging")
            {
                _config["LicenseAuthorityUrl"] = authority;
                _config["DeploymentEnvironment"] = environment;
                _config["ProvisioningGeneration"] = Generation;
                _config["ProvisioningComplete"] = 1;
                _secrets["LicenseKey"] = Key;
                _secrets["ProvisioningGeneration"] = Generation;
            }

            public bool Is64BitOperatingSystem => false;

            /// <summary>
            /// Every probe reports Missing, so the provisioning values reach the client only
            /// through TryReadKey.
            /// </summary>
            public ProvisioningProbeResult ProbeAnyValue(RegistryView view, string subKeyPath, IEnumerable<string> valueNames)
                => ProvisioningProbeResult.Missing;

            public bool TryReadKey(RegistryView view, string subKeyPath, IEnumerable<string> valueNames, out ProvisioningKeySnapshot snapshot)
            {
                // A path ending in \Secrets reads the secrets dictionary and any other path reads
                // the config one; the ending is matched case-sensitively.
                bool secrets = subKeyPath.EndsWith(@"\Secrets", StringComparison.Ordinal);
                // One ACL object serves as both the before and the after snapshot, so no change
                // appears between reads. The owner and the single full-control allow rule share
                // one SID, and inheritance is blocked.
                var acl = new ProvisioningAclSnapshot { OwnerSid = "S-1-5-18", AreAccessRulesProtected = true };
                acl.AccessRules.Add(new ProvisioningAccessRuleSnapshot
                {
                    Sid = "S-1-5-18", Rights = RegistryRights.FullControl, AccessType = AccessControlType.Allow
                });
                snapshot = new ProvisioningKeySnapshot { BeforeAcl = acl, AfterAcl = acl };
                // The kind follows the stored type: ProvisioningComplete (int 1) becomes DWord and
                // every other value becomes String.
                foreach (var pair in secrets ? _secrets : _config)
                    snapshot.Values[pair.Key] = new ProvisioningRegistryValue
                    {
                        Kind = pair.Value is int ? RegistryValueKind.DWord : RegistryValueKind.String,
                        Value = pair.Value
                    };
                // Reports success for every view and path.
                return true;
            }
        }
    }
}
