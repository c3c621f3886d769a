/*
 * Writes, checks and migrates the protected licensing state kept as values in a config registry
 * key and a secrets registry key, through an injected mutation factory. Ensure reads the existing
 * bundle, or a probe when none can be read, and then leaves it alone, rejects it, or rewrites it
 * as production on the fixed official authority; EnsureLocalLab writes a staging plan;
 * MigrateRetiredLocalAuthority moves a recorded retired-authority state to the official authority
 * after an outside preflight. Every writer holds the factory's exclusive write lease, sets
 * ProvisioningComplete to 0 before changing anything, writes the values, and sets it back to 1
 * last. Methods ending in UnderLease expect the caller to already hold that lease. After a commit,
 * Ensure and the migration read the state back and compare it, and on a mismatch they set the
 * latch to 0 again and report failure.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Quarivio.Core
{
    internal static class OfficialConsumerProvisioning
    {
        /// <summary>
        /// Returns Rejected for a bad request or for existing state it must not change,
        /// AlreadyProvisioned when nothing needs rewriting, Failed when invalidation, generation,
        /// the commit or the read-back fails, and Provisioned only after a verified commit. An
        /// empty requestedLicenseKey means keep whatever key is already stored.
        /// </summary>
        internal static OfficialConsumerProvisioningStatus Ensure(
            IProvisioningRegistryReader reader,
            Func<ProvisioningProbeResult> probe,
            IProvisioningRegistryMutationFactory mutationFactory,
            string requestedLicenseKey,
            bool unattendedActivation,
            Func<Guid> generationFactory,
            Func<bool> invalidateAuthorityBoundActivation,
            out string error)
        {
            error = null;
            // An unattended request must carry a key, and any key that is given must pass the
            // shape check. Example: unattendedActivation true with a null key is Rejected, while
            // an empty key with unattendedActivation false passes and reuses the stored key.
            if (reader == null
                || probe == null
                || mutationFactory == null
                || generationFactory == null
                || invalidateAuthorityBoundActivation == null
                || (unattendedActivation && string.IsNullOrEmpty(requestedLicenseKey))
                || (!string.IsNullOrEmpty(requestedLicenseKey)
                    && !LicenseConfig.IsProvisionedLicenseKeyShapeValid(requestedLicenseKey)))
            {
                error = "The protected provisioning request is invalid.";
                return OfficialConsumerProvisioningStatus.Rejected;
            }

            // Declared outside the try so the finally block can drop the bundle, which holds the
            // key and the fleet secret, on every exit path.
            LicenseProvisioningBundle existing = null;
            try
            {
                // The lease covers the whole read, decide, write and verify sequence. Because the
                // catch sits outside the using block, the lease is released before the catch runs.
                using (mutationFactory.AcquireExclusiveWriteLease())
                {
                    // Becomes true only for an existing production bundle that points at another
                    // authority URL or uses the legacy alias; it stays false on the probe path.
                    bool requiresInvalidation = false;
                    // Refresh inside the shared writer lease so a concurrent
                    // owner cannot make this decision from a stale snapshot.
                    if (LicenseConfig.TryReadProvisioningBundleForOfficialAuthorityMigration(
                        reader, out existing))
                    {
                        // A staging bundle is left as it is by a plain call with no key and no
                        // unattended request. Any request that would set a key or unattended mode
                        // on it is rejected rather than converted.
                        if (string.Equals(
                            existing.DeploymentEnvironment, "Staging", StringComparison.Ordinal))
                        {
                            if (string.IsNullOrEmpty(requestedLicenseKey)
                                && !unattendedActivation)
                            {
                                return OfficialConsumerProvisioningStatus.AlreadyProvisioned;
                            }

                            error = "Explicit staging provisioning cannot be converted by consumer production provisioning.";
                            return OfficialConsumerProvisioningStatus.Rejected;
                        }

                        // Only the exact ordinal strings "Staging" and "Production" are
                        // recognised, so a value such as "production" in lower case is rejected
                        // here.
                        if (!string.Equals(
                            existing.DeploymentEnvironment, "Production", StringComparison.Ordinal))
                        {
                            error = "Existing protected licensing state has an unsupported deployment environment.";
                            return OfficialConsumerProvisioningStatus.Rejected;
                        }

                        // Invalidation is needed when the raw authority URL differs in any
                        // character from the official constant, or when the bundle reached it
                        // through the legacy alias.
                        requiresInvalidation = !string.Equals(
                            existing.RawLicenseAuthorityUrl,
                            "https://licensing.example",
                            StringComparison.Ordinal)
                            || existing.UsesLegacyAuthorityAlias;
                        // A legacy source-receipt-secret origin is ambiguous when
                        // every fleet value was implicit: it can be either a safe
                        // default or an attempt to reuse a retired-host secret.
                        if (requiresInvalidation
                            && !existing.HasExplicitFleetServiceUrl
                            && !string.IsNullOrEmpty(existing.FleetSecret))
                        {
                            error = "Legacy implicit fleet routing is ambiguous and requires explicit operator recovery.";
                            return OfficialConsumerProvisioningStatus.Rejected;
                        }

                        // Rejects only when both keys are non-empty and differ. If the stored key
                        // is empty, the requested key is adopted without conflict.
                        if (!string.IsNullOrEmpty(requestedLicenseKey)
                            && !string.IsNullOrEmpty(existing.LicenseKey)
                            && !string.Equals(
                                existing.LicenseKey, requestedLicenseKey, StringComparison.Ordinal))
                        {
                            error = "Existing protected licensing state belongs to another authority or key.";
                            return OfficialConsumerProvisioningStatus.Rejected;
                        }

                        // An empty request inherits both the stored key and the stored unattended
                        // flag. Example: stored key K with unattended true and an empty request
                        // gives effectiveKey K and effectiveUnattended true; these match, so the
                        // method returns AlreadyProvisioned unless invalidation is required.
                        string effectiveKey = string.IsNullOrEmpty(requestedLicenseKey)
                            ? existing.LicenseKey
                            : requestedLicenseKey;
                        bool effectiveUnattended = string.IsNullOrEmpty(requestedLicenseKey)
                            ? existing.UnattendedActivation
                            : unattendedActivation;
                        // Returns early only when the key and unattended flag would stay the same
                        // and the authority needs no switch, so repeated calls with the same input
                        // write nothing.
                        if (string.Equals(existing.LicenseKey, effectiveKey, StringComparison.Ordinal)
                            && existing.UnattendedActivation == effectiveUnattended
                            && !requiresInvalidation)
                        {
                            return OfficialConsumerProvisioningStatus.AlreadyProvisioned;
                        }

                        // Overwrites the parameters so the write plan built below uses the merged
                        // values instead of the raw request.
                        requestedLicenseKey = effectiveKey;
                        unattendedActivation = effectiveUnattended;
                    }
                    else
                    {
                        // A failed bundle read cannot be trusted; only a probe
                        // that reports no provisioning at all may proceed.
                        ProvisioningProbeResult probeResult;
                        // An exception from the probe counts as Error, so only a definite Missing
                        // lets the method write a new bundle. On that path existing stays null,
                        // and the plan carries no fleet URL or secret.
                        try
                        {
                        probeResult = probe();
                        }
                        catch
                        {
                            probeResult = ProvisioningProbeResult.Error;
                        }
                        if (probeResult
                            != ProvisioningProbeResult.Missing)
                        {
                            error = "Existing protected licensing state is incomplete or untrusted.";
                            return OfficialConsumerProvisioningStatus.Rejected;
                        }
                    }

                    // Runs only when switching authority, and before any generation is drawn or
                    // any value is written. If it returns false, the call ends as Failed and
                    // leaves the registry untouched.
                    if (requiresInvalidation && !invalidateAuthorityBoundActivation())
                    {
                        error = "Existing authority-bound activation could not be durably invalidated before the authority switch.";
                        return OfficialConsumerProvisioningStatus.Failed;
                    }

                    // The empty Guid is refused because it would also fail the generation check in
                    // the plan validation and in the read-back.
                    Guid generation = generationFactory();
                    if (generation == Guid.Empty)
                    {
                        error = "The protected provisioning generation is invalid.";
                        return OfficialConsumerProvisioningStatus.Failed;
                    }

                    // Format "D" gives the 36-character hyphenated form in lower-case hex, which
                    // is the canonical form the later ordinal comparisons expect.
                    string generationText = generation.ToString("D");
                    // The fleet URL and secret are carried over only when the existing bundle
                    // named the fleet URL explicitly; otherwise both are null, and the commit
                    // deletes them. The ambiguous implicit case with a secret was already rejected
                    // above.
                    var plan = new LicenseProvisioningWritePlan
                    {
                        LicenseAuthorityUrl = "https://licensing.example",
                        FleetServiceUrl = existing != null && existing.HasExplicitFleetServiceUrl
                            ? existing.FleetServiceUrl : null,
                        DeploymentEnvironment = "Production",
                        FleetSecret = existing != null && existing.HasExplicitFleetServiceUrl
                            ? existing.FleetSecret : null,
                        LicenseKey = requestedLicenseKey,
                        UnattendedActivation = unattendedActivation,
                        Generation = generationText
                    };
                    string commitError;
                    // Uses the UnderLease variant because this method already holds the lease;
                    // TryCommitPlan would try to acquire it again.
                    if (!TryCommitPlanUnderLease(mutationFactory, plan, out commitError))
                    {
                        error = commitError;
                        return OfficialConsumerProvisioningStatus.Failed;
                    }

                    LicenseProvisioningBundle committed;
                    // Reads the bundle back through the regular reader and compares every planned
                    // field, including the generation, by ordinal equality. A failed read or any
                    // single difference counts as an unproven commit.
                    if (!LicenseConfig.TryReadProvisioningBundle(reader, out committed)
                        || !string.Equals(committed.LicenseAuthorityUrl,
                            plan.LicenseAuthorityUrl,
                            StringComparison.Ordinal)
                        || !string.Equals(committed.FleetServiceUrl,
                            plan.FleetServiceUrl,
                            StringComparison.Ordinal)
                        || !string.Equals(committed.DeploymentEnvironment,
                            plan.DeploymentEnvironment,
                            StringComparison.Ordinal)
                        || !string.Equals(committed.FleetSecret,
                            plan.FleetSecret,
                            StringComparison.Ordinal)
                        || !string.Equals(committed.LicenseKey,
                            plan.LicenseKey,
                            StringComparison.Ordinal)
                        || committed.UnattendedActivation != plan.UnattendedActivation
                        || !string.Equals(committed.Generation,
                            plan.Generation,
                            StringComparison.Ordinal))
                    {
                        // If success cannot be proved, fail closed with the
                        // lease still held.
                        bool invalidated =
                            TryInvalidateCompletionLatchUnderLease(mutationFactory);
                        // The message records whether resetting the latch also failed, so the
                        // caller can tell a closed latch from one in an unknown state.
                        error = invalidated
                            ? "The protected provisioning commit could not be verified."
                            : "The protected provisioning commit could not be verified or invalidated.";
                        return OfficialConsumerProvisioningStatus.Failed;
                    }

                    return OfficialConsumerProvisioningStatus.Provisioned;
                }
            }
            catch
            {
                // Any exception, including one from acquiring the lease or from the reads, ends as
                // Failed with a fixed message; the details of the exception are not returned.
                error = "The protected provisioning operation failed.";
                return OfficialConsumerProvisioningStatus.Failed;
            }
            finally
            {
                // Clears the local reference only; the bundle object itself is not scrubbed here.
                existing = null;
            }
        }

        /// <summary>
        /// Reads the migration state and runs the authority preflight without the lease, then takes
        /// the lease, re-reads the state, and commits only if nothing changed in between. Outcomes:
        /// StateRejected, AlreadyMigrated, AuthorityRejected, AuthorityUnavailable, CommitFailed or
        /// Migrated.
        /// </summary>
        internal static RetiredLocalAuthorityMigrationStatus MigrateRetiredLocalAuthority(
            IProvisioningRegistryReader reader,
            IProvisioningRegistryMutationFactory mutationFactory,
            Func<Guid> generationFactory,
            Func<string, OfficialAuthorityLicensePreflightResult> authorityPreflight,
            out string error)
        {
            error = null;
            // All three snapshots live outside the try so the finally block can blank their
            // license keys whichever way the method exits.
            RetiredLocalAuthorityMigrationState state = null;
            RetiredLocalAuthorityMigrationState latest = null;
            RetiredLocalAuthorityMigrationState verified = null;
            try
            {
                if (reader == null || mutationFactory == null
                    || generationFactory == null || authorityPreflight == null)
                {
                    error = "The authority migration request is invalid.";
                    return RetiredLocalAuthorityMigrationStatus.StateRejected;
                }

                // A state that the reader does not accept as a retired-local-authority migration
                // source is refused before any outside call is made.
                if (!LicenseConfig.TryReadRetiredLocalAuthorityMigrationState(reader, out state))
                {
                    error = "The protected authority state is not eligible for this migration.";
                    return RetiredLocalAuthorityMigrationStatus.StateRejected;
                }
                // A Complete state returns at once, without a preflight or any write, so repeated
                // runs are harmless.
                if (state.Kind == RetiredLocalAuthorityMigrationStateKind.Complete)
                {
                    return RetiredLocalAuthorityMigrationStatus.AlreadyMigrated;
                }

                OfficialAuthorityLicensePreflightResult preflight;
                // The preflight gets the stored license key; if it throws, the result is treated
                // as unavailable and not as a rejection.
                try
                {
                    preflight = authorityPreflight(state.LicenseKey);
                }
                catch
                {
                    error = "The official authority preflight was unavailable.";
                    return RetiredLocalAuthorityMigrationStatus.AuthorityUnavailable;
                }
                // Only an explicit Rejected maps to AuthorityRejected.
                if (preflight == OfficialAuthorityLicensePreflightResult.Rejected)
                {
                    error = "The official authority did not recognize the protected license.";
                    return RetiredLocalAuthorityMigrationStatus.AuthorityRejected;
                }
                // Any result other than Accepted, including values not named here, is treated as
                // the authority being unavailable.
                if (preflight != OfficialAuthorityLicensePreflightResult.Accepted)
                {
                    error = "The official authority preflight was unavailable.";
                    return RetiredLocalAuthorityMigrationStatus.AuthorityUnavailable;
                }

                // Taken only after a successful preflight, so the lease is not held while the
                // authority is consulted; that is why the state must be compared again under it.
                using (mutationFactory.AcquireExclusiveWriteLease())
                {
                    // The comparison covers every field and the protected snapshot fingerprint, so
                    // any write by another owner during the preflight aborts the migration.
                    if (!LicenseConfig.TryReadRetiredLocalAuthorityMigrationState(reader, out latest)
                        || !MigrationStatesEqual(state, latest))
                    {
                        error = "The protected authority state changed during preflight.";
                        return RetiredLocalAuthorityMigrationStatus.StateRejected;
                    }

                    // A target generation already published by an interrupted run is reused, so
                    // resuming keeps the same target; a new one is drawn only when none is
                    // recorded.
                    string targetGeneration = state.TargetGeneration;
                    if (string.IsNullOrEmpty(targetGeneration))
                    {
                        Guid generation = generationFactory();
                        if (generation == Guid.Empty)
                        {
                            error = "The authority migration generation is invalid.";
                            return RetiredLocalAuthorityMigrationStatus.CommitFailed;
                        }
                        targetGeneration = generation.ToString("D");
                    }

                    string commitError;
                    if (!TryCommitRetiredLocalAuthorityMigrationUnderLease(
                        mutationFactory, state, targetGeneration, out commitError))
                    {
                        error = commitError;
                        return RetiredLocalAuthorityMigrationStatus.CommitFailed;
                    }

                    // Success is proven only when the re-read state is Complete and its key,
                    // source generation and target generation match what was written.
                    if (!LicenseConfig.TryReadRetiredLocalAuthorityMigrationState(reader, out verified)
                        || verified.Kind != RetiredLocalAuthorityMigrationStateKind.Complete
                        || !string.Equals(verified.LicenseKey, state.LicenseKey, StringComparison.Ordinal)
                        || !string.Equals(verified.SourceGeneration, state.SourceGeneration, StringComparison.Ordinal)
                        || !string.Equals(verified.TargetGeneration, targetGeneration, StringComparison.Ordinal))
                    {
                        // The latch is reset while the lease is still held, so no other writer
                        // sees a Complete state that could not be verified.
                        bool invalidated =
                            TryInvalidateCompletionLatchUnderLease(mutationFactory);
                        error = invalidated
                            ? "The authority migration commit could not be verified."
                            : "The authority migration commit could not be verified or invalidated.";
                        return RetiredLocalAuthorityMigrationStatus.CommitFailed;
                    }

                    return RetiredLocalAuthorityMigrationStatus.Migrated;
                }
            }
            catch
            {
                // Every exception in this method, including one from acquiring the lease, is
                // reported as CommitFailed.
                error = "The protected authority migration failed.";
                return RetiredLocalAuthorityMigrationStatus.CommitFailed;
            }
            finally
            {
                // Blanks the license key on each snapshot that was read, so the key does not stay
                // in these objects after the call.
                if (state != null) { state.LicenseKey = null; }
                if (latest != null) { latest.LicenseKey = null; }
                if (verified != null) { verified.LicenseKey = null; }
            }
        }

        /// <summary>
        /// Entry point for callers that do not hold the lease: it checks the source state against
        /// the target generation first, and only then takes the lease and runs the same commit
        /// sequence that the migration uses.
        /// </summary>
        internal static bool TryCommitRetiredLocalAuthorityMigration(
            IProvisioningRegistryMutationFactory mutationFactory,
            RetiredLocalAuthorityMigrationState source,
            string targetGeneration,
            out string error)
        {
            error = null;
            if (!IsMigrationWriteStateValid(mutationFactory, source, targetGeneration))
            {
                error = "The authority migration write plan is invalid.";
                return false;
            }

            try
            {
                // A failure to acquire the lease lands in the catch below with a fixed error
                // message.
                using (mutationFactory.AcquireExclusiveWriteLease())
                {
                    return TryCommitRetiredLocalAuthorityMigrationUnderLease(
                        mutationFactory, source, targetGeneration, out error);
                }
            }
            catch
            {
                error = "The protected authority migration registry commit failed.";
                return false;
            }
        }

        /// <summary>
        /// Accepts a migration write only for a valid key shape, two distinct non-empty canonical
        /// generations, a matching published target if there is one, a 64-character lower-case hex
        /// fingerprint, and config and secret generation values that fit the recorded state kind.
        /// </summary>
        private static bool IsMigrationWriteStateValid(
            IProvisioningRegistryMutationFactory mutationFactory,
            RetiredLocalAuthorityMigrationState source,
            string targetGeneration)
        {
            if (mutationFactory == null || source == null
                || !LicenseConfig.IsProvisionedLicenseKeyShapeValid(source.LicenseKey))
            {
                return false;
            }

            Guid oldGeneration;
            Guid newGeneration;
            // Parsing with "D" is case-insensitive, but the round-trip comparison requires the
            // exact lower-case text. Example: a source generation written in upper-case hex
            // parses, yet it differs from its ToString("D") form, so the state is refused.
            if (!Guid.TryParseExact(
                    source.SourceGeneration, "D", out oldGeneration)
                || !Guid.TryParseExact(targetGeneration, "D", out newGeneration)
                || oldGeneration == Guid.Empty
                || newGeneration == Guid.Empty
                || oldGeneration == newGeneration
                || !string.Equals(oldGeneration.ToString("D"),
                    source.SourceGeneration, StringComparison.Ordinal)
                || !string.Equals(newGeneration.ToString("D"),
                    targetGeneration, StringComparison.Ordinal)
                || (!string.IsNullOrEmpty(source.TargetGeneration)
                    && !string.Equals(source.TargetGeneration,
                        targetGeneration, StringComparison.Ordinal)))
            {
                return false;
            }

            // Upper-case hex digits fail the character loop below, so the fingerprint must already
            // be in lower case.
            string fingerprint = source.ProtectedSnapshotFingerprint;
            if (string.IsNullOrEmpty(fingerprint)
                || fingerprint.Length != 64)
            {
                return false;
            }
            for (int i = 0; i < fingerprint.Length; i++)
            {
                char c = fingerprint[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                {
                    return false;
                }
            }

            // Both the config and the secret generations still equal the source generation,
            // meaning neither has been moved yet.
            bool sourceTokens = string.Equals(
                    source.ConfigGeneration, source.SourceGeneration,
                    StringComparison.Ordinal)
                && string.Equals(
                    source.SecretGeneration, source.SourceGeneration,
                    StringComparison.Ordinal);
            // The secret generation has moved to the target while the config generation is still
            // at the source.
            bool secretTargetTokens = string.Equals(
                    source.ConfigGeneration, source.SourceGeneration,
                    StringComparison.Ordinal)
                && string.Equals(
                    source.SecretGeneration, targetGeneration,
                    StringComparison.Ordinal);
            // Both generations already hold the target, meaning both writes of the new generation
            // took place.
            bool targetTokens = string.Equals(
                    source.ConfigGeneration, targetGeneration,
                    StringComparison.Ordinal)
                && string.Equals(
                    source.SecretGeneration, targetGeneration,
                    StringComparison.Ordinal);
            // Set when an earlier run already recorded a target generation in the state.
            bool hasPublishedTarget = !string.IsNullOrEmpty(source.TargetGeneration);

            // The two exact-source kinds must have no published target; the later pending kinds
            // need one. From PendingProductionConfigured onward, the fleet secret must already be
            // gone, and each kind needs its own generation tokens. Complete and any unlisted kind
            // fall to the default and are refused.
            switch (source.Kind)
            {
                case RetiredLocalAuthorityMigrationStateKind.ExactSource:
                case RetiredLocalAuthorityMigrationStateKind.ExactSourceGenerationWritten:
                    return !hasPublishedTarget && sourceTokens;
                case RetiredLocalAuthorityMigrationStateKind.ExactSourceGenerationsWritten:
                case RetiredLocalAuthorityMigrationStateKind.PreparedSource:
                case RetiredLocalAuthorityMigrationStateKind.PendingSourceInvalidated:
                case RetiredLocalAuthorityMigrationStateKind.PendingLegacyAuthorityRemoved:
                case RetiredLocalAuthorityMigrationStateKind.PendingOfficialAuthorityPublished:
                    return hasPublishedTarget && sourceTokens;
                case RetiredLocalAuthorityMigrationStateKind.PendingProductionConfigured:
                    return hasPublishedTarget && sourceTokens
                        && !source.FleetSecretPresent;
                case RetiredLocalAuthorityMigrationStateKind.PendingSecretGenerationWritten:
                    return hasPublishedTarget && secretTargetTokens
                        && !source.FleetSecretPresent;
                case RetiredLocalAuthorityMigrationStateKind.PendingConfigGenerationWritten:
                    return hasPublishedTarget && targetTokens
                        && !source.FleetSecretPresent;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The caller must hold the lease. Each value is flushed on its own, so an interruption
        /// leaves a partial state made of completed steps that the state kinds above can describe.
        /// </summary>
        private static bool TryCommitRetiredLocalAuthorityMigrationUnderLease(
            IProvisioningRegistryMutationFactory mutationFactory,
            RetiredLocalAuthorityMigrationState source,
            string targetGeneration,
            out string error)
        {
            error = null;
            bool leaseMutationAttempted = false;
            try
            {
                using (IProvisioningRegistryMutation mutation = mutationFactory.Open())
                {
                    // Both keys are protected before any value is written.
                    mutation.ProtectConfigKey();
                    mutation.ProtectSecretsKey();

                    // Record the migration source, target and kind before the
                    // complete latch is closed.
                    mutation.SetConfigValue(
                        "AuthorityMigrationSourceGeneration",
                        source.SourceGeneration, RegistryValueKind.String);
                    mutation.FlushConfigKey();
                    mutation.SetConfigValue(
                        "AuthorityMigrationTargetGeneration",
                        targetGeneration, RegistryValueKind.String);
                    mutation.FlushConfigKey();

                    // The kind marker is written last of the three markers, and
                    // leaseMutationAttempted is set only after it, so a failure while writing the
                    // markers leaves the latch untouched.
                    mutation.SetConfigValue(
                        "AuthorityMigrationKind",
                        "retired-local-authority-to-official-v1",
                        RegistryValueKind.String);
                    mutation.FlushConfigKey();
                    // From here on, any exception triggers a latch reset in the catch.
                    leaseMutationAttempted = true;

                    // Closes the latch before any authority, fleet or secret value changes, so a
                    // reader never sees Complete on a half-migrated state.
                    mutation.SetConfigValue(
                        "ProvisioningComplete",
                        0, RegistryValueKind.DWord);
                    mutation.FlushConfigKey();

                    // The old server URL value is removed before the official authority URL is
                    // written.
                    mutation.DeleteConfigValue(
                        "LicenseServerUrl");
                    mutation.FlushConfigKey();
                    mutation.SetConfigValue(
                        "LicenseAuthorityUrl",
                        "https://licensing.example",
                        RegistryValueKind.String);
                    mutation.FlushConfigKey();

                    // The migration always ends with no fleet URL and no fleet secret, which
                    // matches the validator's rule that later pending kinds have no fleet secret.
                    mutation.DeleteConfigValue(
                        "FleetServiceUrl");
                    mutation.FlushConfigKey();
                    mutation.DeleteSecretValue(
                        "FleetSecret");
                    mutation.FlushSecretsKey();

                    // The migrated state is always production with unattended activation set to 1.
                    mutation.SetConfigValue(
                        "DeploymentEnvironment",
                        "Production", RegistryValueKind.String);
                    mutation.FlushConfigKey();
                    mutation.SetConfigValue(
                        "UnattendedActivation",
                        1,
                        RegistryValueKind.DWord);
                    mutation.FlushConfigKey();

                    // Publish the new generation on the now-official
                    // authority before removing retired upstream secrets.
                    mutation.SetSecretValue(
                        "ProvisioningGeneration",
                        targetGeneration, RegistryValueKind.String);
                    mutation.FlushSecretsKey();
                    // The config copy is written after the secret copy, so an interruption between
                    // the two leaves the secret at the target and the config at the source, the
                    // shape that PendingSecretGenerationWritten accepts.
                    mutation.SetConfigValue(
                        "ProvisioningGeneration",
                        targetGeneration, RegistryValueKind.String);
                    mutation.FlushConfigKey();

                    // The legacy root secrets and shadow provisioning values are removed and both
                    // keys flushed before the latch opens.
                    mutation.DeleteLegacyRootSecretValues();
                    mutation.FlushConfigKey();
                    mutation.RemoveShadowProvisioningValues();
                    mutation.FlushSecretsKey();
                    mutation.FlushConfigKey();

                    // Reached only when every earlier step succeeded, so ProvisioningComplete 1
                    // means the whole sequence was persisted.
                    mutation.SetConfigValue(
                        "ProvisioningComplete",
                        1, RegistryValueKind.DWord);
                    mutation.FlushConfigKey();
                }
                // Returned only after the mutation has been disposed; an exception during disposal
                // lands in the catch instead.
                return true;
            }
            catch
            {
                // The reset is best effort and its result is ignored; the caller gets the same
                // fixed error message either way.
                if (leaseMutationAttempted)
                {
                    TryInvalidateCompletionLatchUnderLease(mutationFactory);
                }
                error = "The protected authority migration registry commit failed.";
                return false;
            }
        }

        /// <summary>
        /// Compares field by field with ordinal equality. Either side null gives false, and an
        /// empty left fingerprint gives false even when both fingerprints are empty.
        /// </summary>
        private static bool MigrationStatesEqual(
            RetiredLocalAuthorityMigrationState left,
            RetiredLocalAuthorityMigrationState right)
        {
            return left != null && right != null
                && left.Kind == right.Kind
                && string.Equals(left.LicenseKey, right.LicenseKey, StringComparison.Ordinal)
                && string.Equals(
                    left.SourceGeneration, right.SourceGeneration, StringComparison.Ordinal)
                && string.Equals(
                    left.TargetGeneration, right.TargetGeneration, StringComparison.Ordinal)
                && string.Equals(
                    left.ConfigGeneration, right.ConfigGeneration, StringComparison.Ordinal)
                && string.Equals(
                    left.SecretGeneration, right.SecretGeneration, StringComparison.Ordinal)
                && left.FleetSecretPresent == right.FleetSecretPresent
                && !string.IsNullOrEmpty(left.ProtectedSnapshotFingerprint)
                && string.Equals(left.ProtectedSnapshotFingerprint,
                    right.ProtectedSnapshotFingerprint, StringComparison.Ordinal);
        }

        /// <summary>
        /// Opens a fresh mutation and sets only ProvisioningComplete to 0. It returns false for a
        /// null factory or any exception and never throws, so it can be called from catch blocks.
        /// The caller is expected to hold the lease.
        /// </summary>
        private static bool TryInvalidateCompletionLatchUnderLease(
            IProvisioningRegistryMutationFactory mutationFactory)
        {
            if (mutationFactory == null)
            {
                return false;
            }
            try
            {
                // A separate mutation is used because the one that failed has already been
                // disposed when this runs.
                using (IProvisioningRegistryMutation mutation = mutationFactory.Open())
                {
                    mutation.SetConfigValue(
                        "ProvisioningComplete",
                        0, RegistryValueKind.DWord);
                    mutation.FlushConfigKey();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes a staging plan with no fleet routing and unattended activation on, after checking
        /// that the authority URL is an allowed staging URL. It goes through TryCommitPlan, which
        /// validates the plan and takes the lease; no read-back follows.
        /// </summary>
        internal static bool EnsureLocalLab(
            IProvisioningRegistryMutationFactory mutationFactory,
            string licenseKey,
            string authorityUrl,
            Func<Guid> generationFactory,
            out string error)
        {
            error = null;
            if (mutationFactory == null
                || generationFactory == null
                || string.IsNullOrEmpty(licenseKey)
                || !LicenseConfig.IsProvisionedLicenseKeyShapeValid(licenseKey)
                || !LicenseConfig.IsAllowedStagingAuthorityUrl(authorityUrl))
            {
                error = "The local-lab provisioning request is invalid.";
                return false;
            }

            Guid generation = generationFactory();
            if (generation == Guid.Empty)
            {
                error = "The protected provisioning generation is invalid.";
                return false;
            }

            // The fleet URL and secret are both null, which satisfies the pairing rule in
            // TryCommitPlan and causes both values to be deleted.
            var plan = new LicenseProvisioningWritePlan
            {
                LicenseAuthorityUrl = authorityUrl,
                FleetServiceUrl = null,
                DeploymentEnvironment = "Staging",
                FleetSecret = null,
                LicenseKey = licenseKey,
                UnattendedActivation = true,
                Generation = generation.ToString("D")
            };
            // Returns TryCommitPlan's result and its error message unchanged.
            return TryCommitPlan(mutationFactory, plan, out error);
        }

        /// <summary>
        /// Validates the plan, then takes the lease and commits. The generation must be canonical
        /// "D" and non-empty, the authority and environment must be non-empty, production needs the
        /// canonical production authority URL, and the fleet URL and secret must be both present or
        /// both absent.
        /// </summary>
        internal static bool TryCommitPlan(
            IProvisioningRegistryMutationFactory mutationFactory,
            LicenseProvisioningWritePlan plan,
            out string error)
        {
            error = null;
            Guid generation;
            // The final clause compares emptiness. Example: a fleet URL with a null secret gives
            // false != true, so the plan is invalid; both empty gives true == true and passes.
            if (mutationFactory == null
                || plan == null
                || !Guid.TryParseExact(plan.Generation, "D", out generation)
                || generation == Guid.Empty
                || !string.Equals(generation.ToString("D"), plan.Generation, StringComparison.Ordinal)
                || string.IsNullOrEmpty(plan.LicenseAuthorityUrl)
                || string.IsNullOrEmpty(plan.DeploymentEnvironment)
                || (string.Equals(plan.DeploymentEnvironment, "Production", StringComparison.Ordinal)
                    && !LicenseConfig.IsCanonicalProductionLicenseAuthorityUrl(plan.LicenseAuthorityUrl))
                || string.IsNullOrEmpty(plan.FleetServiceUrl)
                    != string.IsNullOrEmpty(plan.FleetSecret))
            {
                error = "The protected provisioning write plan is invalid.";
                return false;
            }

            try
            {
                // Lease acquisition failures are caught below and reported as a failed commit.
                using (mutationFactory.AcquireExclusiveWriteLease())
                {
                    return TryCommitPlanUnderLease(mutationFactory, plan, out error);
                }
            }
            catch
            {
                error = "The protected provisioning registry commit failed.";
                return false;
            }
        }

        /// <summary>
        /// The caller must hold the lease. Here, unlike the migration sequence, values are flushed
        /// only when the latch closes, once after all the writes, and once after the latch reopens.
        /// </summary>
        private static bool TryCommitPlanUnderLease(
            IProvisioningRegistryMutationFactory mutationFactory,
            LicenseProvisioningWritePlan plan,
            out string error)
        {
            error = null;
            bool leaseMutationAttempted = false;
            try
            {
                using (IProvisioningRegistryMutation mutation = mutationFactory.Open())
                {
                    mutation.ProtectConfigKey();
                    mutation.ProtectSecretsKey();
                    // Set before the latch closes, so any failure from this point on resets the
                    // latch.
                    leaseMutationAttempted = true;

                        // Close the complete latch before any non-atomic URL,
                        // deployment, or secret mutation.
                        mutation.SetConfigValue(
                            "ProvisioningComplete",
                            0, RegistryValueKind.DWord);
                        mutation.FlushConfigKey();

                        // The legacy LicenseServerUrl value is removed alongside, so only the new
                        // authority value remains.
                        mutation.SetConfigValue(
                            "LicenseAuthorityUrl",
                            plan.LicenseAuthorityUrl, RegistryValueKind.String);
                        mutation.DeleteConfigValue(
                            "LicenseServerUrl");
                        // The branch depends on the URL alone; the secret is written or deleted
                        // together with it.
                        if (string.IsNullOrEmpty(plan.FleetServiceUrl))
                        {
                            mutation.DeleteConfigValue(
                                "FleetServiceUrl");
                            mutation.DeleteSecretValue(
                                "FleetSecret");
                        }
                        else
                        {
                            mutation.SetConfigValue(
                                "FleetServiceUrl",
                                plan.FleetServiceUrl, RegistryValueKind.String);
                            mutation.SetSecretValue(
                                "FleetSecret",
                                plan.FleetSecret, RegistryValueKind.String);
                        }
                        mutation.SetConfigValue(
                            "DeploymentEnvironment",
                            plan.DeploymentEnvironment, RegistryValueKind.String);
                        mutation.SetConfigValue(
                            "UnattendedActivation",
                            plan.UnattendedActivation ? 1 : 0, RegistryValueKind.DWord);
                        // An empty key deletes the stored key. Example: Ensure after a Missing
                        // probe with no requested key writes a bundle that has no license key.
                        if (string.IsNullOrEmpty(plan.LicenseKey))
                        {
                            mutation.DeleteSecretValue(
                                "LicenseKey");
                        }
                        else
                        {
                            mutation.SetSecretValue(
                                "LicenseKey",
                                plan.LicenseKey, RegistryValueKind.String);
                        }
                        // The same generation goes into both keys; the read-back in Ensure
                        // compares it against the plan.
                        mutation.SetSecretValue(
                            "ProvisioningGeneration",
                            plan.Generation, RegistryValueKind.String);
                        mutation.SetConfigValue(
                            "ProvisioningGeneration",
                            plan.Generation, RegistryValueKind.String);

                        // A complete protected state clears any recoverable
                        // migration marker.
                        mutation.DeleteConfigValue(
                            "AuthorityMigrationKind");
                        mutation.DeleteConfigValue(
                            "AuthorityMigrationSourceGeneration");
                        mutation.DeleteConfigValue(
                            "AuthorityMigrationTargetGeneration");

                        // Remove pre-redesign root secrets before publishing
                        // the complete latch. Any failure keeps the latch
                        // closed.
                        mutation.DeleteLegacyRootSecretValues();
                        // Both keys are flushed after the cleanup so every earlier write is
                        // persisted before the latch opens.
                        mutation.RemoveShadowProvisioningValues();
                        mutation.FlushSecretsKey();
                        mutation.FlushConfigKey();

                        // Reached only when every step above succeeded; this is the one point
                        // where the state becomes Complete.
                        mutation.SetConfigValue(
                            "ProvisioningComplete",
                            1, RegistryValueKind.DWord);
                        mutation.FlushConfigKey();
                    }
                return true;
            }
            catch
            {
                // The reset is best effort; its result is ignored and the error message is fixed.
                if (leaseMutationAttempted)
                {
                    TryInvalidateCompletionLatchUnderLease(mutationFactory);
                }
                error = "The protected provisioning registry commit failed.";
                return false;
            }
        }
    }
}
