/*
 * Translates one managed policy field into a live runtime change, and can undo that change later.
 * TryApply binds the process-wide threat action engine and hands off to TryApplyWithThreatActions.
 * That method routes PromptMinSeverity to the engine's property and boolean values to
 * EngineControl.ApplyByFieldVerified, recording the prior value in a RuntimePolicyMutation.
 * TryRollback takes that record and writes the prior value back through the same route, checking
 * the result. Errors come back through the out string instead of being thrown.
 */
using System;
using Quarivio.Models;

namespace Quarivio.Core.Fleet
{
    /// <summary>
    /// Undo record for one runtime change: the field name, the value to restore, whether any
    /// rollback is needed, and, for PromptMinSeverity, the engine instance that was changed.
    /// </summary>
    internal sealed class RuntimePolicyMutation
    {
        internal RuntimePolicyMutation(
            string field,
            object previousValue,
            bool requiresRollback,
            object runtimeTarget = null)
        {
            // A null field becomes empty, so the name comparison in TryRollback never sees null
            // and falls through to the boolean path.
            Field = field ?? string.Empty;
            PreviousValue = previousValue;
            RequiresRollback = requiresRollback;
            RuntimeTarget = runtimeTarget;
        }

        internal string Field { get; }
        internal object PreviousValue { get; }
        internal bool RequiresRollback { get; }
        internal object RuntimeTarget { get; }
    }

    /// <summary>
    /// Runtime half of the managed policy applier: PromptMinSeverity goes to the
    /// threat action engine, boolean fields go to EngineControl transitions.
    /// Other non-boolean values are ignored.
    /// </summary>
    public static class EnginePolicyActions
    {
        /// <summary>
        /// Transition protection state for one managed field before settings are committed.
        /// </summary>
        internal static bool TryApply(
            string field,
            object desiredValue,
            object previousSettingValue,
            out RuntimePolicyMutation mutation,
            out string error)
        {
            return TryApplyWithThreatActions(
                field,
                desiredValue,
                previousSettingValue,
                QuarivioEngine.ThreatActions,
                out mutation,
                out error);
        }

        /// <summary>
        /// Split from TryApply so the target engine can be supplied by the caller. A null engine is
        /// reported as an error only on the PromptMinSeverity path.
        /// </summary>
        internal static bool TryApplyWithThreatActions(
            string field,
            object desiredValue,
            object previousSettingValue,
            ThreatActionEngine threatActions,
            out RuntimePolicyMutation mutation,
            out string error)
        {
            mutation = null;
            error = null;
            if (string.IsNullOrWhiteSpace(field))
            {
                error = "Managed runtime field is required.";
                return false;
            }
            try
            {
                if (string.Equals(field, "PromptMinSeverity", StringComparison.OrdinalIgnoreCase))
                {
                    if (!(desiredValue is ThreatSeverity severity))
                    {
                        error = "PromptMinSeverity has an invalid runtime value.";
                        return false;
                    }
                    if (threatActions == null)
                    {
                        error = "Threat action engine is unavailable.";
                        return false;
                    }
                    ThreatSeverity previousSeverity = threatActions.PromptMinSeverity;
                    // The mutation is built before the write, so even when the engine does not
                    // keep the value, the caller still receives a record that restores
                    // previousSeverity.
                    mutation = new RuntimePolicyMutation(
                        "PromptMinSeverity",
                        previousSeverity,
                        true,
                        threatActions);
                    threatActions.PromptMinSeverity = severity;
                    // Reads the property back to confirm the engine kept the value. A mismatch
                    // fails the call but leaves the mutation set.
                    if (threatActions.PromptMinSeverity != severity)
                    {
                        error = "Threat action engine did not accept PromptMinSeverity.";
                        return false;
                    }
                }
                else
                {
                    if (!(desiredValue is bool enabled))
                    {
                        // A field that is neither PromptMinSeverity nor boolean needs no runtime
                        // change. The call succeeds with a null mutation, so nothing is queued for
                        // rollback.
                        return true;
                    }
                    // The restore value must be a bool before any engine transition starts, since
                    // a transition without a bool baseline could not be undone.
                    if (!(previousSettingValue is bool previousEnabled))
                    {
                        error = "Managed boolean field has no valid rollback value.";
                        return false;
                    }
                    EngineApplyResult result = EngineControl.ApplyByFieldVerified(
                        field,
                        enabled,
                        out bool reversible);
                    // RequiresRollback takes the reversible flag reported by EngineControl. The
                    // record is returned even when the transition failed.
                    mutation = new RuntimePolicyMutation(field, previousEnabled, reversible);
                    if (!result.Succeeded)
                    {
                        error = string.IsNullOrEmpty(result.Message)
                            ? "Engine transition failed."
                            : result.Message;
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions become a false result carrying the innermost exception's message.
                error = ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// Succeeds without doing anything for a null mutation or for one whose RequiresRollback is
        /// false.
        /// </summary>
        internal static bool TryRollback(RuntimePolicyMutation mutation, out string error)
        {
            error = null;
            if (mutation == null || !mutation.RequiresRollback)
            {
                return true;
            }
            try
            {
                if (string.Equals(mutation.Field, "PromptMinSeverity", StringComparison.OrdinalIgnoreCase))
                {
                    // Needs both the engine captured at apply time and a ThreatSeverity restore
                    // value. The current global engine is not consulted.
                    if (!(mutation.RuntimeTarget is ThreatActionEngine target) ||
                        !(mutation.PreviousValue is ThreatSeverity previousSeverity))
                    {
                        error = "PromptMinSeverity rollback target is unavailable.";
                        return false;
                    }
                    target.PromptMinSeverity = previousSeverity;
                    if (target.PromptMinSeverity != previousSeverity)
                    {
                        error = "PromptMinSeverity rollback verification failed.";
                        return false;
                    }
                    return true;
                }
                if (!(mutation.PreviousValue is bool previousEnabled))
                {
                    error = "Engine rollback value is invalid.";
                    return false;
                }
                EngineApplyResult result = EngineControl.ApplyByFieldVerified(
                    mutation.Field,
                    previousEnabled,
                    out bool reversible);
                // A transition reported as not reversible counts as nothing left to undo, so it
                // succeeds even if the call failed.
                if (!reversible || result.Succeeded)
                {
                    return true;
                }
                error = string.IsNullOrEmpty(result.Message) ? "Engine rollback failed." : result.Message;
                return false;
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                return false;
            }
        }
    }
}
