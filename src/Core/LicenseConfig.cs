/*
 * Reads the provisioning values from two registry keys through a replaceable reader and turns them
 * into a validated bundle, or into a step of the retired-authority migration, or into nothing.
 * Every getter goes through TryReadProvisioningBundle, then TryReadBundle, then TryCapture.
 * TryCapture snapshots both keys in the native view and requires each key's ACL to be identical
 * before and after the read, owned by SYSTEM or Administrators, and free of 32-bit shadow values.
 * TryReadBundle then applies the completion latch, the generation match, the environment and the
 * authority rules, and the migration variant relaxes only the Production authority and root-secret
 * rules. Nothing is cached, so every call reads the registry again.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Quarivio.Core
{
    /// <summary>
    /// The licensing, fleet and provisioning configuration, read from the protected provisioning
    /// keys that LicenseProvisioningWriter and OfficialConsumerProvisioning write:
    /// HKLM\SOFTWARE\SymeLix\Quarivio (readable by Users) and its Secrets subkey (SYSTEM and
    /// Administrators only). A key whose owner or access rules are not the protected ones, or a
    /// provisioning whose completion latch is open, yields no configuration. Nothing here holds a
    /// key, a URL or a switch of its own that could stand in for a licence.
    /// </summary>
    internal static class LicenseConfig
    {
        internal const string ConfigKeyPath = @"SOFTWARE\SymeLix\Quarivio";
        /// <summary>
        /// The Secrets subkey must grant no allow rule to any SID other than SYSTEM or
        /// Administrators, because IsProtectedKeyAcl is called for it with usersMayRead false.
        /// </summary>
        internal const string SecretsKeyPath = @"SOFTWARE\SymeLix\Quarivio\Secrets";
        /// <summary>
        /// Compared by exact ordinal equality only, so a trailing slash, a different case or an
        /// explicit port makes an authority noncanonical.
        /// </summary>
        internal const string CanonicalProductionLicenseAuthorityUrl = "https://licensing.example";
        /// <summary>The disposable developer harness, honoured only under Staging provisioning.</summary>
        internal const string LoopbackDevelopmentAuthorityUrl = "http://127.0.0.1:8843";
        /// <summary>
        /// The only value AuthorityMigrationKind may hold; any other non-null kind makes the
        /// migration-state read fail.
        /// </summary>
        private const string RetiredLocalAuthorityMigrationKind = "retired-local-authority-to-official-v1";

        /// <summary>
        /// The only names captured, probed and fingerprinted in the config key. FleetSecret and
        /// LicenseKey are listed because a migration source may still hold them at the root, which
        /// the normal read then rejects.
        /// </summary>
        private static readonly string[] ConfigValueNames =
        {
            "LicenseAuthorityUrl", "FleetServiceUrl", "LicenseServerUrl", "DeploymentEnvironment",
            "UnattendedActivation", "FleetSecret", "LicenseKey", "ProvisioningGeneration",
            "ProvisioningComplete", "AuthorityMigrationKind", "AuthorityMigrationSourceGeneration",
            "AuthorityMigrationTargetGeneration"
        };

        /// <summary>
        /// The Secrets key is read for these three names only, so a value under any other name
        /// there is ignored.
        /// </summary>
        private static readonly string[] SecretValueNames = { "FleetSecret", "LicenseKey", "ProvisioningGeneration" };

        /// <summary>
        /// Well-known SID of the LocalSystem account.
        /// </summary>
        private const string SystemSid = "S-1-5-18";
        /// <summary>
        /// Well-known SID of the built-in Administrators group.
        /// </summary>
        private const string AdministratorsSid = "S-1-5-32-544";

        /// <summary>
        /// Anchored and case-sensitive: "DFX-" followed by four hyphen-joined groups of four
        /// uppercase hex digits, or "DFX2-" followed by eight such groups. A key typed in lowercase
        /// hex fails.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex KeyShape =
            new System.Text.RegularExpressions.Regex(
                "^(?:DFX-[A-F0-9]{4}(?:-[A-F0-9]{4}){3}|DFX2-[A-F0-9]{4}(?:-[A-F0-9]{4}){7})$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>Where the provisioning keys are read from; the machine registry unless replaced.</summary>
        internal static IProvisioningRegistryReader Reader { get; set; } = new WindowsProvisioningRegistryReader();

        /// <summary>
        /// Local-only verification without any licensing authority. No provisioning writes this
        /// switch, so it is never on.
        /// </summary>
        internal static bool AllowLocalOnlyMode => false;

        /// <summary>
        /// The key this device activates with: the one saved by setup, otherwise the provisioned
        /// one. Empty when there is none.
        /// </summary>
        internal static string ConfiguredKey
        {
            // The settings key wins over the registry even when both exist, and unlike the
            // provisioned key it is not checked against KeyShape.
            get
            {
                string saved = null;
                // Any exception from the settings store is swallowed, so a broken store falls back
                // to the provisioned key instead of failing the getter.
                try { saved = QuarivioSettings.Current?.LicenseKey; } catch { }
                // A whitespace-only saved key counts as none.
                if (!string.IsNullOrWhiteSpace(saved)) return saved;
                // Empty unless the whole provisioning bundle is valid and carries a well-shaped
                // key.
                return ReadProvisionedLicenseKey();
            }
        }

        internal static string GetActiveLicenseServerUrl()
        {
            // Returns empty rather than null on any failure, so callers can test with
            // string.IsNullOrEmpty alone.
            return TryReadProvisioningBundle(Reader, out LicenseProvisioningBundle bundle)
                ? bundle.LicenseAuthorityUrl ?? string.Empty
                : string.Empty;
        }

        /// <summary>
        /// The explicit fleet service when one is provisioned; otherwise fleet traffic goes to the
        /// licensing authority itself.
        /// </summary>
        internal static string GetActiveFleetServiceUrl()
        {
            // With a valid bundle and no FleetServiceUrl, the authority URL is returned instead.
            // For example, a canonical Production bundle without a fleet URL yields the canonical
            // authority.
            if (!TryReadProvisioningBundle(Reader, out LicenseProvisioningBundle bundle)) return string.Empty;
            return !string.IsNullOrEmpty(bundle.FleetServiceUrl)
                ? bundle.FleetServiceUrl
                : bundle.LicenseAuthorityUrl ?? string.Empty;
        }

        /// <summary>
        /// A bundle without a fleet URL also has no fleet secret, because TryReadBundle demands
        /// that both are present or both absent, so the result is then empty.
        /// </summary>
        internal static string GetActiveFleetSharedSecret()
        {
            return TryReadProvisioningBundle(Reader, out LicenseProvisioningBundle bundle)
                ? bundle.FleetSecret ?? string.Empty
                : string.Empty;
        }

        /// <summary>
        /// All three outputs stay null on failure. On success, generation is the lowercase
        /// canonical GUID shared by both keys.
        /// </summary>
        internal static bool TryGetActiveLicenseAuthorityBinding(
            out string licenseAuthorityUrl,
            out string deploymentEnvironment,
            out string generation)
        {
            licenseAuthorityUrl = null;
            deploymentEnvironment = null;
            generation = null;
            if (!TryReadProvisioningBundle(Reader, out LicenseProvisioningBundle bundle)) return false;
            licenseAuthorityUrl = bundle.LicenseAuthorityUrl;
            deploymentEnvironment = bundle.DeploymentEnvironment;
            generation = bundle.Generation;
            return true;
        }

        internal static bool IsStagingProvisioning()
        {
            // Exact ordinal match on "Staging"; any other spelling has already been rejected by
            // TryReadBundle.
            return TryReadProvisioningBundle(Reader, out LicenseProvisioningBundle bundle) &&
                   string.Equals(bundle.DeploymentEnvironment, "Staging", StringComparison.Ordinal);
        }

        internal static bool IsUnattendedActivationRequested()
        {
            // Both the flag and a well-shaped key are required, so UnattendedActivation set to 1
            // without a LicenseKey still returns false.
            return TryReadProvisioningBundle(Reader, out LicenseProvisioningBundle bundle) &&
                   bundle.UnattendedActivation &&
                   IsProvisionedLicenseKeyShapeValid(bundle.LicenseKey);
        }

        internal static string ReadProvisionedLicenseKey()
        {
            // TryReadBundle already rejects a malformed non-null key, so in practice this check
            // turns a missing key into the empty string.
            return TryReadProvisioningBundle(Reader, out LicenseProvisioningBundle bundle) &&
                   IsProvisionedLicenseKeyShapeValid(bundle.LicenseKey)
                ? bundle.LicenseKey
                : string.Empty;
        }

        /// <summary>
        /// A trusted, complete Production provisioning that names an authority other than the
        /// canonical one, directly or through the legacy LicenseServerUrl alias.
        /// </summary>
        internal static bool HasTrustedNoncanonicalProductionAuthority()
        {
            // Uses the migration read, so a noncanonical Production authority is not rejected
            // before it is inspected. A Staging bundle fails the environment test. The alias
            // counts even when LicenseAuthorityUrl is also present and canonical.
            return TryReadProvisioningBundleForOfficialAuthorityMigration(Reader, out LicenseProvisioningBundle bundle) &&
                   string.Equals(bundle.DeploymentEnvironment, "Production", StringComparison.Ordinal) &&
                   (bundle.UsesLegacyAuthorityAlias ||
                    !IsCanonicalProductionLicenseAuthorityUrl(bundle.RawLicenseAuthorityUrl));
        }

        /// <summary>The key format the dashboard issues: DFX2 and eight groups, or legacy DFX and four.</summary>
        internal static bool IsProvisionedLicenseKeyShapeValid(string licenseKey)
        {
            // The null or empty test comes first because Regex.IsMatch throws on a null input.
            return !string.IsNullOrEmpty(licenseKey) && KeyShape.IsMatch(licenseKey);
        }

        internal static bool IsCanonicalProductionLicenseAuthorityUrl(string url)
        {
            // No normalisation is done, so only the exact constant string matches.
            return string.Equals(url, CanonicalProductionLicenseAuthorityUrl, StringComparison.Ordinal);
        }

        /// <summary>Owner enrollment is accepted only by the canonical HTTPS authority.</summary>
        internal static bool IsOfficialOwnerEnrollmentAuthorityUrl(string url)
        {
            return IsCanonicalProductionLicenseAuthorityUrl(url);
        }

        /// <summary>
        /// A staging (local-lab) authority: the loopback harness, or an HTTPS origin with nothing
        /// after the host and port. The canonical production authority is not a staging one.
        /// </summary>
        internal static bool IsAllowedStagingAuthorityUrl(string url)
        {
            // The canonical URL is excluded first, so it can never count as staging even though it
            // would pass the HTTPS checks below.
            if (string.IsNullOrEmpty(url) || IsCanonicalProductionLicenseAuthorityUrl(url)) return false;
            // The loopback harness is matched as an exact string before parsing, since its http
            // scheme would fail the HTTPS test.
            if (string.Equals(url, LoopbackDevelopmentAuthorityUrl, StringComparison.Ordinal)) return true;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return false;
            return string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal) &&
                   string.IsNullOrEmpty(uri.UserInfo) &&
                   string.IsNullOrEmpty(uri.Query) &&
                   string.IsNullOrEmpty(uri.Fragment) &&
                   uri.AbsolutePath == "/" &&
                   !url.EndsWith("/", StringComparison.Ordinal) &&
                   string.Equals(uri.GetLeftPart(UriPartial.Authority), url, StringComparison.Ordinal);
        }

        /// <summary>
        /// The active provisioning: complete latch closed, matching canonical generations in both
        /// keys, protected ACLs, no shadow copies in the 32-bit view, no legacy alias or root
        /// secrets, a canonical Production or an allowed Staging authority, and a fleet URL only
        /// together with its secret.
        /// </summary>
        internal static bool TryReadProvisioningBundle(IProvisioningRegistryReader reader, out LicenseProvisioningBundle bundle)
        {
            // False selects the strict rules: canonical Production or allowed Staging only, and no
            // secrets at the key root.
            return TryReadBundle(reader, false, out bundle);
        }

        /// <summary>
        /// Whether any provisioning value stands in either key, in the native view and, on a
        /// 64-bit system, the 32-bit view. A failed read is Error, never Missing.
        /// </summary>
        internal static ProvisioningProbeResult ProbeAnyProvisioningValue(IProvisioningRegistryReader reader)
        {
            // A missing reader is reported as Error, so a caller cannot take it for the absence of
            // provisioning.
            if (reader == null) return ProvisioningProbeResult.Error;
            var views = reader.Is64BitOperatingSystem
                ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
                : new[] { RegistryView.Registry32 };
            var result = ProvisioningProbeResult.Missing;
            foreach (var view in views)
            {
                // Both keys are probed in every view before any result is final. Present is only
                // recorded, so a later Error still wins. For example, a value present in the
                // 64-bit config key plus a failed 32-bit secrets probe returns Error.
                foreach (var probe in new[]
                {
                    reader.ProbeAnyValue(view, ConfigKeyPath, ConfigValueNames),
                    reader.ProbeAnyValue(view, SecretsKeyPath, SecretValueNames),
                })
                {
                    if (probe == ProvisioningProbeResult.Error) return ProvisioningProbeResult.Error;
                    if (probe == ProvisioningProbeResult.Present) result = ProvisioningProbeResult.Present;
                }
            }
            return result;
        }

        /// <summary>
        /// As TryReadProvisioningBundle, but a Production provisioning may still name a retired
        /// authority, through either value name, and keep secrets at the key root, so that
        /// consumer provisioning can move it to the official authority.
        /// </summary>
        internal static bool TryReadProvisioningBundleForOfficialAuthorityMigration(
            IProvisioningRegistryReader reader,
            out LicenseProvisioningBundle bundle)
        {
            // True allows a noncanonical Production authority, the LicenseServerUrl alias and
            // root-held secrets, while Staging stays strict.
            return TryReadBundle(reader, true, out bundle);
        }

        internal static bool TryReadRetiredLocalAuthorityMigrationState(out RetiredLocalAuthorityMigrationState state)
        {
            // Uses the static Reader, so replacing Reader redirects this overload as well.
            return TryReadRetiredLocalAuthorityMigrationState(Reader, out state);
        }

        /// <summary>
        /// Places the protected keys on the path the retired-local-authority migration writes,
        /// one kind per completed step, from the untouched source (ExactSource) to Complete.
        /// False when the keys are untrusted or are not on that path at all.
        /// </summary>
        internal static bool TryReadRetiredLocalAuthorityMigrationState(
            IProvisioningRegistryReader reader,
            out RetiredLocalAuthorityMigrationState state)
        {
            state = null;
            // TryCapture enforces ACLs and the absence of 32-bit shadows, but not the completion
            // latch, because mid-migration states have it open.
            if (!TryCapture(reader, out ProvisioningKeySnapshot config, out ProvisioningKeySnapshot secrets)) return false;
            try
            {
                // The Secrets key is preferred, with the root as fallback, because an unmigrated
                // source may still keep the key at the root.
                string licenseKey = ReadString(secrets, "LicenseKey") ?? ReadString(config, "LicenseKey");
                if (!IsProvisionedLicenseKeyShapeValid(licenseKey)) return false;
                string configGeneration = ReadString(config, "ProvisioningGeneration");
                string secretGeneration = ReadString(secrets, "ProvisioningGeneration");
                // Both generations must be canonical, but they need not match here, since they
                // legitimately differ while the migration moves them one at a time.
                if (!IsCanonicalGeneration(configGeneration) || !IsCanonicalGeneration(secretGeneration)) return false;

                string kind = ReadString(config, "AuthorityMigrationKind");
                string source = ReadString(config, "AuthorityMigrationSourceGeneration");
                string target = ReadString(config, "AuthorityMigrationTargetGeneration");
                // A recorded target requires a recorded source and must differ from it, so the two
                // steps can always be told apart.
                if (kind != null && !string.Equals(kind, RetiredLocalAuthorityMigrationKind, StringComparison.Ordinal)) return false;
                if (source != null && !IsCanonicalGeneration(source)) return false;
                if (target != null && (!IsCanonicalGeneration(target) || source == null ||
                                       string.Equals(source, target, StringComparison.Ordinal))) return false;

                // The latch may be absent, 0, 1 or another number, and the branches below accept
                // only 1, or 0 when a kind is recorded.
                int? complete = ReadDword(config, "ProvisioningComplete");
                string legacyAuthority = ReadString(config, "LicenseServerUrl");
                string authority = ReadString(config, "LicenseAuthorityUrl");
                string environment = ReadString(config, "DeploymentEnvironment");
                bool fleetUrl = ReadString(config, "FleetServiceUrl") != null;
                bool fleetSecret = ReadString(secrets, "FleetSecret") != null || ReadString(config, "FleetSecret") != null;
                // The end state the migration writes: Production, UnattendedActivation exactly 1,
                // no fleet URL and no fleet secret in either key.
                bool productionConfigured = string.Equals(environment, "Production", StringComparison.Ordinal) &&
                                            ReadDword(config, "UnattendedActivation") == 1 &&
                                            !fleetUrl && !fleetSecret;
                // Official means the canonical authority with no leftover alias.
                bool officialAuthority = legacyAuthority == null && IsCanonicalProductionLicenseAuthorityUrl(authority);
                // The source is a complete Production provisioning bound to an authority other
                // than the canonical one.
                bool retiredSource = string.Equals(environment, "Production", StringComparison.Ordinal) &&
                                     (legacyAuthority != null || (authority != null && !IsCanonicalProductionLicenseAuthorityUrl(authority)));
                // The generations still stand at the source: both equal, and equal to the recorded
                // source when one is recorded.
                bool sourceTokens = string.Equals(configGeneration, secretGeneration, StringComparison.Ordinal) &&
                                    (source == null || string.Equals(configGeneration, source, StringComparison.Ordinal));

                RetiredLocalAuthorityMigrationStateKind resolved;
                if (kind == null)
                {
                    // Without a kind, only an intact, latched retired source is accepted. Which of
                    // source and target is recorded then picks how far the generation bookkeeping
                    // has gone; a target never appears without a source, because of the earlier
                    // check.
                    if (complete != 1 || !retiredSource || !sourceTokens) return false;
                    resolved = source == null
                        ? RetiredLocalAuthorityMigrationStateKind.ExactSource
                        : target == null
                            ? RetiredLocalAuthorityMigrationStateKind.ExactSourceGenerationWritten
                            : RetiredLocalAuthorityMigrationStateKind.ExactSourceGenerationsWritten;
                    // Makes the returned state always carry a source. For example, ExactSource
                    // reports the config generation as SourceGeneration with a null
                    // TargetGeneration.
                    source = configGeneration;
                }
                else
                {
                    // Once the kind is written, both generations must already be recorded.
                    if (source == null || target == null) return false;
                    if (complete == 1)
                    {
                        // With the latch closed, the state is either finished, meaning official
                        // authority, Production configured and both generations at target, or
                        // still the untouched retired source.
                        if (officialAuthority && productionConfigured &&
                            string.Equals(configGeneration, target, StringComparison.Ordinal) &&
                            string.Equals(secretGeneration, target, StringComparison.Ordinal))
                            resolved = RetiredLocalAuthorityMigrationStateKind.Complete;
                        else if (retiredSource && sourceTokens)
                            resolved = RetiredLocalAuthorityMigrationStateKind.PreparedSource;
                        else
                            return false;
                    }
                    else if (complete == 0)
                    {
                        // The checks below are tested in order and the first match wins. They
                        // follow the write order: invalidate the source, remove the alias, publish
                        // the official authority, configure Production, move the secret
                        // generation, then move the config generation.
                        bool secretAtTarget = string.Equals(secretGeneration, target, StringComparison.Ordinal);
                        bool configAtTarget = string.Equals(configGeneration, target, StringComparison.Ordinal);
                        bool configAtSource = string.Equals(configGeneration, source, StringComparison.Ordinal);
                        if (legacyAuthority != null && sourceTokens)
                            resolved = RetiredLocalAuthorityMigrationStateKind.PendingSourceInvalidated;
                        else if (!officialAuthority && legacyAuthority == null && sourceTokens)
                            resolved = RetiredLocalAuthorityMigrationStateKind.PendingLegacyAuthorityRemoved;
                        else if (officialAuthority && !productionConfigured && sourceTokens)
                            resolved = RetiredLocalAuthorityMigrationStateKind.PendingOfficialAuthorityPublished;
                        else if (officialAuthority && productionConfigured && sourceTokens)
                            resolved = RetiredLocalAuthorityMigrationStateKind.PendingProductionConfigured;
                        else if (officialAuthority && productionConfigured && secretAtTarget && configAtSource)
                            resolved = RetiredLocalAuthorityMigrationStateKind.PendingSecretGenerationWritten;
                        else if (officialAuthority && productionConfigured && secretAtTarget && configAtTarget)
                            resolved = RetiredLocalAuthorityMigrationStateKind.PendingConfigGenerationWritten;
                        else
                            return false;
                    }
                    else
                    {
                        // Any latch value other than 0 or 1, including an absent latch, is off the
                        // migration path.
                        return false;
                    }
                }

                state = new RetiredLocalAuthorityMigrationState
                {
                    Kind = resolved,
                    LicenseKey = licenseKey,
                    SourceGeneration = source,
                    TargetGeneration = target,
                    ConfigGeneration = configGeneration,
                    SecretGeneration = secretGeneration,
                    FleetSecretPresent = fleetSecret,
                    ProtectedSnapshotFingerprint = Fingerprint(config, secrets)
                };
                return true;
            }
            catch (Exception)
            {
                // ReadString and ReadDword throw on a value of the wrong registry kind; that
                // exception ends up here and means the keys are not on the path.
                state = null;
                return false;
            }
        }

        private static bool TryReadBundle(IProvisioningRegistryReader reader, bool allowRetiredAuthority, out LicenseProvisioningBundle bundle)
        {
            bundle = null;
            if (!TryCapture(reader, out ProvisioningKeySnapshot config, out ProvisioningKeySnapshot secrets)) return false;
            try
            {
                // An absent latch or a 0 latch both fail; only exactly 1 means the writer has
                // finished.
                if (ReadDword(config, "ProvisioningComplete") != 1) return false;
                string configGeneration = ReadString(config, "ProvisioningGeneration");
                string secretGeneration = ReadString(secrets, "ProvisioningGeneration");
                // Ordinal equality with a canonical config generation implies the secret
                // generation is canonical too, and ties the two keys to the same write.
                if (!IsCanonicalGeneration(configGeneration) ||
                    !string.Equals(configGeneration, secretGeneration, StringComparison.Ordinal)) return false;

                string environment = ReadString(config, "DeploymentEnvironment");
                bool production = string.Equals(environment, "Production", StringComparison.Ordinal);
                bool staging = string.Equals(environment, "Staging", StringComparison.Ordinal);
                if (!production && !staging) return false;

                string authority = ReadString(config, "LicenseAuthorityUrl");
                string legacyAuthority = ReadString(config, "LicenseServerUrl");
                bool usesAlias = legacyAuthority != null;
                // LicenseAuthorityUrl takes precedence, and the alias fills in only when it is
                // absent. usesAlias is still true whenever the alias exists, which makes the
                // strict branches reject it.
                string rawAuthority = authority ?? legacyAuthority;
                if (rawAuthority == null) return false;

                string rootFleetSecret = ReadString(config, "FleetSecret");
                string rootLicenseKey = ReadString(config, "LicenseKey");
                string fleetSecret = ReadString(secrets, "FleetSecret");
                string licenseKey = ReadString(secrets, "LicenseKey");
                string fleetUrl = ReadString(config, "FleetServiceUrl");
                int? unattended = ReadDword(config, "UnattendedActivation");
                // An absent flag is allowed and reads as off; any value other than 0 or 1 rejects
                // the bundle.
                if (unattended.HasValue && unattended.Value != 0 && unattended.Value != 1) return false;

                // Staging requires an allowed staging URL, strict Production requires the
                // canonical URL, and migration Production accepts any absolute URI.
                if (staging)
                {
                    if (usesAlias || !IsAllowedStagingAuthorityUrl(rawAuthority)) return false;
                }
                else if (!allowRetiredAuthority)
                {
                    if (usesAlias || !IsCanonicalProductionLicenseAuthorityUrl(rawAuthority)) return false;
                }
                else if (!Uri.TryCreate(rawAuthority, UriKind.Absolute, out _))
                {
                    return false;
                }

                // The migration read applies the strict secret rules to Staging as well; only
                // migration Production skips them.
                if (!allowRetiredAuthority || staging)
                {
                    // The writer removes secrets from the Users-readable root before it closes
                    // the latch, and writes a fleet URL only together with its secret.
                    if (rootFleetSecret != null || rootLicenseKey != null) return false;
                    if ((fleetUrl == null) != (fleetSecret == null)) return false;
                }
                else
                {
                    // A value in the Secrets key wins over one left at the root.
                    fleetSecret = fleetSecret ?? rootFleetSecret;
                    licenseKey = licenseKey ?? rootLicenseKey;
                }
                // A missing license key is allowed, since activation can rely on a saved key, but
                // a malformed one rejects the whole bundle.
                if (licenseKey != null && !IsProvisionedLicenseKeyShapeValid(licenseKey)) return false;

                // Both authority fields carry the resolved URL, which may come from the alias. The
                // owner SIDs come from the ACL captured after the values were read.
                bundle = new LicenseProvisioningBundle
                {
                    LicenseAuthorityUrl = rawAuthority,
                    RawLicenseAuthorityUrl = rawAuthority,
                    UsesLegacyAuthorityAlias = usesAlias,
                    LicenseServerUrl = legacyAuthority,
                    FleetServiceUrl = fleetUrl,
                    HasExplicitFleetServiceUrl = fleetUrl != null,
                    FleetSecret = fleetSecret,
                    LicenseKey = licenseKey,
                    DeploymentEnvironment = environment,
                    UnattendedActivation = unattended == 1,
                    Generation = configGeneration,
                    ConfigOwnerSid = config.AfterAcl.OwnerSid,
                    SecretsOwnerSid = secrets.AfterAcl.OwnerSid
                };
                return true;
            }
            catch (Exception)
            {
                // A value of the wrong registry kind throws inside ReadString or ReadDword; it is
                // turned into a plain false here.
                bundle = null;
                return false;
            }
        }

        /// <summary>
        /// Reads both keys from the native view and requires protected ACLs on each and no shadow
        /// copies in the 32-bit view of a 64-bit system.
        /// </summary>
        private static bool TryCapture(
            IProvisioningRegistryReader reader,
            out ProvisioningKeySnapshot config,
            out ProvisioningKeySnapshot secrets)
        {
            config = null;
            secrets = null;
            if (reader == null) return false;
            try
            {
                // The native view is the only one read; the 32-bit view is probed below solely to
                // reject shadow copies.
                RegistryView view = reader.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                // A null snapshot counts as a failed read even when the reader reports success.
                // The secrets key is not read if the config read fails.
                if (!reader.TryReadKey(view, ConfigKeyPath, ConfigValueNames, out config) || config == null ||
                    !reader.TryReadKey(view, SecretsKeyPath, SecretValueNames, out secrets) || secrets == null)
                    return false;
                // The config key may grant others read access; the Secrets key may not grant it to
                // anyone but SYSTEM or Administrators.
                if (!IsProtectedKeyAcl(config, usersMayRead: true) || !IsProtectedKeyAcl(secrets, usersMayRead: false))
                    return false;
                // Anything other than Missing rejects, so a failed 32-bit probe blocks the
                // configuration just as a shadow value does.
                if (reader.Is64BitOperatingSystem &&
                    (reader.ProbeAnyValue(RegistryView.Registry32, ConfigKeyPath, ConfigValueNames) != ProvisioningProbeResult.Missing ||
                     reader.ProbeAnyValue(RegistryView.Registry32, SecretsKeyPath, SecretValueNames) != ProvisioningProbeResult.Missing))
                    return false;
                return true;
            }
            catch (Exception)
            {
                // Both outputs are cleared so a partly filled snapshot never leaks to a caller
                // after an exception.
                config = null;
                secrets = null;
                return false;
            }
        }

        /// <summary>
        /// Owned by SYSTEM or Administrators, unchanged while it was read, and giving no one else
        /// more than read access (and not even that on the Secrets key). Inherit-only entries do
        /// not apply to the key itself.
        /// </summary>
        private static bool IsProtectedKeyAcl(ProvisioningKeySnapshot snapshot, bool usersMayRead)
        {
            ProvisioningAclSnapshot before = snapshot.BeforeAcl;
            ProvisioningAclSnapshot after = snapshot.AfterAcl;
            // The ACL must match before and after the values were read; a change during the read
            // discards the snapshot.
            if (before == null || after == null || !AclEquals(before, after)) return false;
            if (!IsTrustedSid(after.OwnerSid)) return false;
            foreach (ProvisioningAccessRuleSnapshot rule in after.AccessRules)
            {
                // A null rule cannot be judged, so the whole ACL is refused.
                if (rule == null) return false;
                // Deny rules only take rights away, so they never fail the check.
                if (rule.AccessType != AccessControlType.Allow) continue;
                if ((rule.PropagationFlags & PropagationFlags.InheritOnly) != 0) continue;
                if (IsTrustedSid(rule.Sid)) continue;
                // For other SIDs, every right must lie within ReadKey. Users with ReadKey passes
                // on the config key, Users with ReadKey plus SetValue fails, and any such allow
                // rule on the Secrets key fails.
                if (!usersMayRead || (rule.Rights & ~RegistryRights.ReadKey) != 0) return false;
            }
            return true;
        }

        private static bool AclEquals(ProvisioningAclSnapshot left, ProvisioningAclSnapshot right)
        {
            // Rules are compared position by position, so the same rules in a different order
            // count as a changed ACL.
            if (!string.Equals(left.OwnerSid, right.OwnerSid, StringComparison.Ordinal) ||
                left.AreAccessRulesProtected != right.AreAccessRulesProtected ||
                left.AccessRules.Count != right.AccessRules.Count)
                return false;
            for (int i = 0; i < left.AccessRules.Count; i++)
            {
                ProvisioningAccessRuleSnapshot a = left.AccessRules[i];
                ProvisioningAccessRuleSnapshot b = right.AccessRules[i];
                if (a == null || b == null ||
                    !string.Equals(a.Sid, b.Sid, StringComparison.Ordinal) ||
                    a.Rights != b.Rights || a.AccessType != b.AccessType || a.IsInherited != b.IsInherited ||
                    a.InheritanceFlags != b.InheritanceFlags || a.PropagationFlags != b.PropagationFlags)
                    return false;
            }
            return true;
        }

        private static bool IsTrustedSid(string sid)
        {
            // Exact ordinal comparison with the two well-known SIDs; account names are not
            // accepted.
            return string.Equals(sid, SystemSid, StringComparison.Ordinal) ||
                   string.Equals(sid, AdministratorsSid, StringComparison.Ordinal);
        }

        /// <summary>A present string value, or null when absent or empty; another kind throws.</summary>
        private static string ReadString(ProvisioningKeySnapshot snapshot, string name)
        {
            if (!snapshot.Values.TryGetValue(name, out ProvisioningRegistryValue value) || value == null) return null;
            // Only RegistryValueKind.String is accepted, so an ExpandString or multi-string value
            // throws.
            if (value.Kind != RegistryValueKind.String || !(value.Value is string text))
                throw new InvalidOperationException("Provisioning value " + name + " has the wrong kind.");
            // An empty value is treated as absent, so an emptied value reads the same as a deleted
            // one.
            return text.Length == 0 ? null : text;
        }

        private static int? ReadDword(ProvisioningKeySnapshot snapshot, string name)
        {
            if (!snapshot.Values.TryGetValue(name, out ProvisioningRegistryValue value) || value == null) return null;
            // Only a DWord boxed as int is accepted; a QWord or a string holding a number throws.
            if (value.Kind != RegistryValueKind.DWord || !(value.Value is int number))
                throw new InvalidOperationException("Provisioning value " + name + " has the wrong kind.");
            return number;
        }

        private static bool IsCanonicalGeneration(string value)
        {
            // The round-trip comparison demands the lowercase hyphenated form. An uppercase GUID
            // or one in braces parses but differs from ToString("D"), and the all-zero GUID is
            // rejected outright.
            return Guid.TryParseExact(value, "D", out Guid parsed) &&
                   parsed != Guid.Empty &&
                   string.Equals(parsed.ToString("D"), value, StringComparison.Ordinal);
        }

        /// <summary>
        /// Lowercase hex SHA-256 over every captured value of both keys and their owners, so any
        /// rewrite of the protected source between two reads changes it.
        /// </summary>
        private static string Fingerprint(ProvisioningKeySnapshot config, ProvisioningKeySnapshot secrets)
        {
            var text = new StringBuilder();
            AppendSnapshot(text, "config", config, ConfigValueNames);
            AppendSnapshot(text, "secrets", secrets, SecretValueNames);
            byte[] bytes = Encoding.UTF8.GetBytes(text.ToString());
            try
            {
                // Convert.ToHexString yields uppercase digits, hence the conversion to lowercase.
                return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            }
            finally
            {
                // The UTF-8 buffer holds the secret values, so it is zeroed once it has been
                // hashed.
                Array.Clear(bytes, 0, bytes.Length);
            }
        }

        private static void AppendSnapshot(StringBuilder text, string label, ProvisioningKeySnapshot snapshot, IEnumerable<string> names)
        {
            // Each section begins with its label and owner SID, so a change of owner alone changes
            // the hash.
            text.Append(label).Append('|').Append(snapshot.AfterAcl?.OwnerSid ?? string.Empty).Append('\n');
            // Values are written in the fixed order of the names array, so dictionary order cannot
            // affect the hash.
            foreach (string name in names)
            {
                if (!snapshot.Values.TryGetValue(name, out ProvisioningRegistryValue value) || value == null) continue;
                string rendered = Convert.ToString(value.Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                // The kind number and length prefix make the encoding unambiguous: a value holding
                // a newline or an equals sign cannot pass for another entry. For example, a
                // 24-character key is written as LicenseKey=1:24: followed by the key, since
                // String is kind 1.
                text.Append(name).Append('=').Append((int)value.Kind).Append(':')
                    .Append(rendered.Length).Append(':').Append(rendered).Append('\n');
            }
        }
    }
}
