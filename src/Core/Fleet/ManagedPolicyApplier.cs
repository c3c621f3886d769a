/*
 * Validates a managed policy bundle of field names and string values, then applies it to both
 * QuarivioSettings and the live runtime. Apply first runs TryValidateBundle, which turns the raw
 * strings into typed values keyed by settings property name. Then, under ConvergenceGate, it
 * snapshots the settings with their generation and calls TryConvergeValidated. That method checks
 * consent and the version watermark, pushes each field to the runtime through the supplied apply
 * delegate, and only then commits the values, the watermark and the managed field set in one
 * settings update. If the runtime or the commit fails, the runtime is reconciled to freshly read
 * settings, or rolled back from the recorded mutations when no snapshot can be read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quarivio.Core.Logging;
using Quarivio.Models;

namespace Quarivio.Core.Fleet
{
    /// <summary>
    /// Applies a managed-policy bundle: field-allowlist + value-validate,
    /// converge runtime engines, then commit settings only if the settings
    /// generation is unchanged. Runtime is reconciled or rolled back on failure.
    /// </summary>
    public static class ManagedPolicyApplier
    {
        /// <summary>
        /// Upper bound for both the settings dictionary and the declared field list. A bundle with
        /// 65 entries is rejected before any parsing.
        /// </summary>
        private const int MaximumManagedEntries = 64;
        /// <summary>
        /// Longest raw value string accepted, checked before any type conversion.
        /// </summary>
        private const int MaximumManagedValueLength = 256;
        /// <summary>
        /// Serializes the snapshot, runtime convergence and commit sequence of concurrent Apply
        /// calls in this process.
        /// </summary>
        private static readonly object ConvergenceGate = new object();

        /// <summary>
        /// Apply a validated managed-policy bundle to settings only after cloud
        /// managed-policy consent is enabled. Returns false on any rejection or
        /// apply error, leaving current settings untouched.
        /// </summary>
        public static bool Apply(
            Dictionary<string, string> managedSettings,
            List<string> managedFields,
            long version)
        {
            // Validation runs outside the lock and changes neither runtime nor settings, so a
            // rejected bundle is only logged.
            if (!TryValidateBundle(
                managedSettings,
                managedFields,
                version,
                out Dictionary<string, object> validated,
                out List<string> canonicalFields,
                out string validationError))
            {
                // Logging failures are swallowed so they cannot change the result.
                try { EventLogger.Instance.Warning("ManagedPolicy", "rejected: " + validationError); } catch { }
                return false;
            }

            return ProtectionTransitionCoordinator.Run(() =>
            {
                lock (ConvergenceGate)
                {
                    try
                    {
                        // The commit delegate below captures the generation read with this
                        // snapshot. This ties the commit to the same state the previous values
                        // were taken from.
                        QuarivioSettings before = QuarivioSettings.SnapshotCurrent(out long settingsGeneration);
                        if (!TryConvergeValidated(
                            validated,
                            canonicalFields,
                            version,
                            before,
                            EnginePolicyActions.TryApply,
                            EnginePolicyActions.TryRollback,
                            ReadFreshSettingsSnapshot,
                            delegate(Action<QuarivioSettings> mutate, out string commitError)
                            {
                                // Passes the snapshot generation to TryUpdateAndCommitIfGeneration
                                // together with the mutation built by TryConvergeValidated.
                                return QuarivioSettings.TryUpdateAndCommitIfGeneration(
                                    settingsGeneration,
                                    mutate,
                                    out commitError);
                            },
                            out List<string> changes,
                            out string applyError))
                        {
                            try { EventLogger.Instance.Warning("ManagedPolicy", applyError); } catch { }
                            return false;
                        }

                        try
                        {
                            // changes lists only fields whose value differed from the snapshot, so
                            // the count can be lower than the number of managed fields.
                            EventLogger.Instance.Info("ManagedPolicy",
                                "applied v" + version.ToString() +
                                " (" + changes.Count.ToString() + " changes): " +
                                string.Join("; ", changes));
                        }
                        catch { }
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // Any exception escaping convergence, including one from taking the
                        // snapshot, makes Apply return false.
                        try { EventLogger.Instance.Warning("ManagedPolicy", "apply error: " + ex.Message); } catch { }
                        return false;
                    }
                }
            });
        }

        /// <summary>
        /// Apply prevalidated canonical fields through the live-runtime compensation
        /// state machine used by the production path. Tests substitute the action
        /// delegates but retain this exact settings/runtime ordering contract.
        /// </summary>
        internal static bool TryConvergeValidated(
            Dictionary<string, object> validated,
            List<string> canonicalFields,
            long version,
            QuarivioSettings before,
            RuntimePolicyApply applyRuntime,
            RuntimePolicyRollback rollbackRuntime,
            Func<QuarivioSettings> readFreshSettings,
            PolicySettingsCommit commitSettings,
            out List<string> changes,
            out string error)
        {
            // Outputs are set first, so callers always get a non-null change list, even when the
            // dependency check below fails.
            changes = new List<string>();
            error = null;
            if (validated == null || canonicalFields == null || before == null ||
                applyRuntime == null || rollbackRuntime == null || readFreshSettings == null || commitSettings == null)
            {
                error = "Policy convergence dependencies are incomplete.";
                return false;
            }
            // Consent is read from the snapshot here and checked again inside the commit mutation,
            // in case it was revoked in the meantime.
            if (!before.AcceptCloudManagedPolicy)
            {
                error = "Cloud managed policy consent is off; watermark retained for retry.";
                return false;
            }
            // Equal versions pass, so a bundle can be reapplied. With a watermark of 5, version 5
            // proceeds and version 4 is rejected.
            if (version <= 0L || version < before.LastPolicyVersion)
            {
                error = "Policy version is older than the committed watermark.";
                return false;
            }

            // Both maps use case-insensitive keys, so later lookups match the canonical spellings
            // stored here.
            Dictionary<string, System.Reflection.PropertyInfo> properties =
                new Dictionary<string, System.Reflection.PropertyInfo>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, object> previousValues =
                new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // First pass is read-only. It resolves each property, records its snapshot value for
            // later comparison and reconciliation, and builds the change descriptions. It stops
            // before any runtime change if a field lacks a value or a readable, writable property.
            foreach (string field in canonicalFields)
            {
                if (!validated.TryGetValue(field, out object value))
                {
                    error = "Validated policy is missing field " + field + ".";
                    return false;
                }

                // IgnoreCase lets any casing of the canonical name resolve to the declared
                // property.
                System.Reflection.PropertyInfo prop = typeof(QuarivioSettings).GetProperty(
                    field,
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.IgnoreCase);
                if (prop == null || !prop.CanRead || !prop.CanWrite)
                {
                    error = "Validated managed field is unavailable: " + field + ".";
                    return false;
                }

                object previous = prop.GetValue(before);
                properties[field] = prop;
                previousValues[field] = previous;
                // Uses object.Equals on boxed values, so a change from false to true is listed,
                // but a reapplied identical value is not.
                if (!Equals(previous, value))
                {
                    changes.Add(prop.Name + " " + (previous?.ToString() ?? "null") +
                                " -> " + (value?.ToString() ?? "null"));
                }
            }

            // Holds only mutations that asked for rollback, in apply order, so RollbackRuntime can
            // undo them in reverse.
            List<RuntimePolicyMutation> appliedRuntime = new List<RuntimePolicyMutation>();
            foreach (string field in canonicalFields)
            {
                RuntimePolicyMutation mutation = null;
                string runtimeError = null;
                bool runtimeApplied;
                try
                {
                    // Each runtime action gets the property's declared name, the typed value, and
                    // the snapshot value as its rollback baseline.
                    runtimeApplied = applyRuntime(
                        properties[field].Name,
                        validated[field],
                        previousValues[field],
                        out mutation,
                        out runtimeError);
                }
                catch (Exception ex)
                {
                    runtimeApplied = false;
                    runtimeError = ex.GetBaseException().Message;
                }
                // Added before success is checked, because a failing apply can still have changed
                // runtime state and returned a record.
                if (mutation != null && mutation.RequiresRollback)
                {
                    appliedRuntime.Add(mutation);
                }
                if (!runtimeApplied)
                {
                    // Fields after the first failing one are not applied. The runtime is brought
                    // back in line with whatever settings are committed now.
                    string runtimeReconciliation = RecoverRuntimeToCurrentSettings(
                        canonicalFields,
                        properties,
                        appliedRuntime,
                        applyRuntime,
                        rollbackRuntime,
                        readFreshSettings);
                    error = "Runtime convergence failed for " + properties[field].Name +
                            ": " + (runtimeError ?? "unknown failure") +
                            ". Policy watermark retained for retry." + runtimeReconciliation;
                    return false;
                }
            }

            bool committed;
            string commitError;
            try
            {
                // The mutation rechecks the candidate settings against the snapshot and aborts by
                // throwing. Any such exception is caught below and its message becomes
                // commitError.
                committed = commitSettings(settings =>
                {
                    if (settings == null)
                    {
                        throw new InvalidOperationException("Settings candidate is unavailable.");
                    }
                    if (!settings.AcceptCloudManagedPolicy)
                    {
                        throw new InvalidOperationException("Cloud managed policy consent was revoked.");
                    }
                    // The watermark must still equal the snapshot value, so a policy committed
                    // concurrently makes this one abort.
                    if (settings.LastPolicyVersion != before.LastPolicyVersion)
                    {
                        throw new InvalidOperationException("Policy watermark changed during convergence.");
                    }
                    if (!ManagedFieldSetsEqual(settings.ManagedFieldsSet, before.ManagedFieldsSet))
                    {
                        throw new InvalidOperationException("Managed field ownership changed during convergence.");
                    }
                    // Every managed field must still hold its snapshot value. All checks run
                    // before any property is written, so an abort leaves the candidate unchanged
                    // by this method.
                    foreach (string field in canonicalFields)
                    {
                        System.Reflection.PropertyInfo prop = properties[field];
                        if (!Equals(prop.GetValue(settings), previousValues[field]))
                        {
                            throw new InvalidOperationException(
                                "Managed setting changed during convergence: " + prop.Name + ".");
                        }
                    }
                    foreach (string field in canonicalFields)
                    {
                        properties[field].SetValue(settings, validated[field]);
                    }
                    // The watermark and the ownership set are written together with the values.
                    // ManagedFieldsSet is replaced with exactly the canonical fields, so fields
                    // from an earlier policy that are not listed here stop being reported as
                    // managed.
                    settings.LastPolicyVersion = version;
                    settings.ManagedFieldsSet = new HashSet<string>(
                        canonicalFields,
                        StringComparer.OrdinalIgnoreCase);
                }, out commitError);
            }
            catch (Exception ex)
            {
                committed = false;
                commitError = ex.GetBaseException().Message;
            }

            // The runtime was already converged at this point, so a failed commit needs the same
            // reconciliation as a runtime failure.
            if (!committed)
            {
                string settingsReconciliation = RecoverRuntimeToCurrentSettings(
                    canonicalFields,
                    properties,
                    appliedRuntime,
                    applyRuntime,
                    rollbackRuntime,
                    readFreshSettings);
                error = "Policy settings commit failed after runtime convergence: " +
                        (commitError ?? "unknown failure") +
                        ". Policy watermark retained for retry." + settingsReconciliation;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Production source of fresh settings during recovery. The generation is discarded.
        /// </summary>
        private static QuarivioSettings ReadFreshSettingsSnapshot()
        {
            return QuarivioSettings.SnapshotCurrent(out _);
        }

        /// <summary>
        /// Returns a sentence to append to the error. With a fresh snapshot, it reapplies each
        /// field's committed value, passing it as both desired and previous value and dropping the
        /// resulting mutations. Only when no snapshot is available does it fall back to the
        /// recorded rollback list.
        /// </summary>
        private static string RecoverRuntimeToCurrentSettings(
            List<string> canonicalFields,
            Dictionary<string, System.Reflection.PropertyInfo> properties,
            List<RuntimePolicyMutation> appliedRuntime,
            RuntimePolicyApply applyRuntime,
            RuntimePolicyRollback rollbackRuntime,
            Func<QuarivioSettings> readFreshSettings)
        {
            QuarivioSettings committed = null;
            string snapshotError = null;
            try
            {
                committed = readFreshSettings?.Invoke();
            }
            catch (Exception ex)
            {
                snapshotError = ex.GetBaseException().Message;
            }

            if (committed != null)
            {
                List<string> failures = new List<string>();
                foreach (string field in canonicalFields)
                {
                    System.Reflection.PropertyInfo prop = properties[field];
                    object committedValue = prop.GetValue(committed);
                    try
                    {
                        // Failures are collected per field instead of stopping, so every field is
                        // attempted.
                        if (!applyRuntime(prop.Name, committedValue, committedValue, out _, out string reconcileError))
                        {
                            failures.Add(prop.Name + ": " + (reconcileError ?? "reconciliation failed"));
                        }
                    }
                    catch (Exception ex)
                    {
                        failures.Add(prop.Name + ": " + ex.GetBaseException().Message);
                    }
                }

                return failures.Count == 0
                    ? " Runtime reconciled to the latest committed settings."
                    : " Runtime reconciliation is pending retry: " + string.Join("; ", failures) + ".";
            }

            // A null snapshot without an exception is reported as an unknown failure, and then the
            // recorded mutations are rolled back.
            return " Fresh settings snapshot was unavailable (" +
                   (snapshotError ?? "unknown failure") + ")." +
                   RollbackRuntime(appliedRuntime, rollbackRuntime);
        }

        /// <summary>
        /// Undoes mutations from last to first and continues past failures. Returns an empty string
        /// when nothing was recorded.
        /// </summary>
        private static string RollbackRuntime(
            List<RuntimePolicyMutation> appliedRuntime,
            RuntimePolicyRollback rollbackRuntime)
        {
            if (appliedRuntime == null || appliedRuntime.Count == 0)
            {
                return string.Empty;
            }

            List<string> failures = new List<string>();
            for (int i = appliedRuntime.Count - 1; i >= 0; i--)
            {
                RuntimePolicyMutation mutation = appliedRuntime[i];
                try
                {
                    if (!rollbackRuntime(mutation, out string rollbackError))
                    {
                        failures.Add(mutation.Field + ": " + (rollbackError ?? "rollback failed"));
                    }
                }
                catch (Exception ex)
                {
                    failures.Add(mutation.Field + ": " + ex.GetBaseException().Message);
                }
            }

            return failures.Count == 0
                ? " Runtime rollback verified."
                : " Runtime rollback incomplete; retry remains pending: " + string.Join("; ", failures) + ".";
        }

        private static bool ManagedFieldSetsEqual(HashSet<string> left, HashSet<string> right)
        {
            // Null and empty sets count as equal, so settings without a managed set match settings
            // with an empty one.
            if (left == null || left.Count == 0)
            {
                return right == null || right.Count == 0;
            }
            if (right == null || left.Count != right.Count)
            {
                return false;
            }
            // Counts are known to match here, so SetEquals decides using the comparer of left.
            return left.SetEquals(right);
        }

        /// <summary>
        /// Returns true when the given setting field is currently dictated by
        /// a consented managed (cloud) policy.
        /// </summary>
        public static bool IsFieldManaged(string fieldName)
        {
            // Any exception while reading settings is treated as not managed.
            try
            {
                var s = QuarivioSettings.Current;
                // Ownership is ignored while consent is off, even if a field set is still stored.
                if (s?.AcceptCloudManagedPolicy != true
                    || s.ManagedFieldsSet == null)
                    return false;
                return s.ManagedFieldsSet.Contains(fieldName);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Field filter: admits only fields eligible for managed policy.
        /// </summary>
        private static bool IsFieldAllowed(string field)
        {
            // Eligibility is decided entirely by FleetStateService.
            return FleetStateService.IsEligibleManagedField(field);
        }

        /// <summary>
        /// Produces typed values keyed by settings property name, plus the canonical field list.
        /// All outputs are non-null even on rejection.
        /// </summary>
        internal static bool TryValidateBundle(
            Dictionary<string, string> managedSettings,
            List<string> managedFields,
            long version,
            out Dictionary<string, object> validated,
            out List<string> canonicalFields,
            out string error)
        {
            validated = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            canonicalFields = new List<string>();
            error = null;
            if (version <= 0L)
            {
                error = "Policy version must be positive.";
                return false;
            }
            if (managedSettings == null || managedFields == null ||
                managedSettings.Count > MaximumManagedEntries ||
                managedFields.Count > MaximumManagedEntries)
            {
                error = "Policy entry count is invalid.";
                return false;
            }
            // Canonicalization must keep every declared name, so any change in count is reported
            // as an unknown or duplicate field. For example, if ["A", "a"] collapsed to one entry,
            // 1 != 2 would reject it.
            canonicalFields = FleetStateService.CanonicalizeManagedFields(managedFields);
            if (canonicalFields.Count != managedFields.Count)
            {
                error = "Managed field list contains an unknown or duplicate field.";
                return false;
            }
            // Case-insensitive set of the declared fields. Each settings key must be both eligible
            // and declared.
            HashSet<string> allowedFields = new HashSet<string>(canonicalFields, StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> kv in managedSettings)
            {
                if (!IsFieldAllowed(kv.Key) || !allowedFields.Contains(kv.Key))
                {
                    error = "Managed settings and declared fields do not match.";
                    return false;
                }
                string raw = kv.Value;
                // Null values and values longer than 256 characters are rejected before
                // conversion.
                if (raw == null || raw.Length > MaximumManagedValueLength)
                {
                    error = "Managed setting value is invalid.";
                    return false;
                }

                // Resolve settings property
                System.Reflection.PropertyInfo prop = typeof(QuarivioSettings).GetProperty(
                    canonicalFields.Find(field => string.Equals(field, kv.Key, StringComparison.OrdinalIgnoreCase)),
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                // The property is looked up by the canonical spelling found in the declared list.
                // It must be writable, and the raw string must convert to its type.
                if (prop == null || !prop.CanWrite ||
                    !TryConvertValue(raw, prop.PropertyType, out object value))
                {
                    error = "Managed setting value could not be parsed.";
                    return false;
                }
                // Keyed by prop.Name in a case-insensitive map, so settings keys that differ only
                // in case overwrite the same entry.
                validated[prop.Name] = value;
            }
            // Catches declared fields that have no value. Declaring [A, B] with a setting for A
            // only gives 1 != 2.
            if (validated.Count != allowedFields.Count)
            {
                error = "Every declared managed field must have exactly one value.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Supports bool, int, long, string and enum property types. Any other type is rejected.
        /// </summary>
        private static bool TryConvertValue(string raw, Type type, out object value)
        {
            value = null;
            if (type == typeof(bool))
            {
                if (!TryParseBool(raw, out bool bv))
                    return false;
                value = bv;
                return true;
            }
            if (type == typeof(int))
            {
                // Uses invariant culture with NumberStyles.Integer, so "-5" and " 5" parse but
                // "1,000" does not.
                if (!int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int iv))
                    return false;
                value = iv;
                return true;
            }
            if (type == typeof(long))
            {
                if (!long.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long lv))
                    return false;
                value = lv;
                return true;
            }
            if (type == typeof(string))
            {
                value = raw;
                return true;
            }
            if (type.IsEnum)
            {
                object parsed;
                // A numeric string is accepted only if its value is a defined member, so an
                // integer outside the enum fails.
                if (int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int enumInt))
                {
                    parsed = Enum.ToObject(type, enumInt);
                    if (!Enum.IsDefined(type, parsed)) return false;
                    value = parsed;
                    return true;
                }
                try
                {
                    // Otherwise the name is parsed ignoring case. A result that is not a single
                    // defined value is still rejected below.
                    parsed = Enum.Parse(type, raw, true);
                }
                catch
                {
                    return false;
                }
                if (!Enum.IsDefined(type, parsed)) return false;
                value = parsed;
                return true;
            }
            return false;
        }

        private static bool TryParseBool(string s, out bool b)
        {
            b = false;
            if (string.IsNullOrEmpty(s)) return false;
            // Input is trimmed and lower-cased, so " Yes " gives true and "OFF" gives false.
            // Anything outside the eight listed words fails.
            string t = s.Trim().ToLowerInvariant();
            if (t == "true" || t == "1" || t == "on" || t == "yes") { b = true; return true; }
            if (t == "false" || t == "0" || t == "off" || t == "no") { b = false; return true; }
            return false;
        }
    }
}
