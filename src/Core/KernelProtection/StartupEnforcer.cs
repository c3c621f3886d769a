/*
 * Checks that a named task in the root folder of the local Task Scheduler still matches one fixed
 * definition for launching the protected executable to the tray at boot or at logon. The validator
 * stops at the first mismatch and returns false with a short reason in failure. Any exception is
 * caught and its message becomes the reason. The finally block releases every COM object it
 * obtained, from the last one acquired back to the scheduler service.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Quarivio.Core.KernelProtection
{
    public partial class StartupEnforcer : IDisposable
    {
        /// <summary>
        /// The only argument the logon task may pass: the app starts to the tray without showing
        /// its window.
        /// </summary>
        internal const string TrayLaunchArgument = "--tray";

        /// <summary>
        /// Connects to the Task Scheduler 2.0 COM service on the local machine.
        /// </summary>
        private static dynamic ConnectTaskScheduler()
        {
            // Passing true makes a missing Schedule.Service registration throw, so
            // ValidateRegisteredTask reports it as a failure message.
            Type type = Type.GetTypeFromProgID("Schedule.Service", true);
            dynamic service = Activator.CreateInstance(type);
            // With no arguments, Connect binds to the local machine as the current user, and it
            // must run before GetFolder can be called.
            service.Connect();
            return service;
        }

        /// <summary>
        /// Returns true only when every check passes. A triggerKind of "ONSTART" expects a boot
        /// trigger, and any other value, including null, expects a logon trigger.
        /// </summary>
        private static bool ValidateRegisteredTask(string name, string executable, string triggerKind, out string failure) {
            failure = null;
            dynamic service = null;
            dynamic folder = null;
            dynamic task = null;
            dynamic definition = null;
            dynamic principal = null;
            dynamic settings = null;
            dynamic actions = null;
            dynamic action = null;
            dynamic triggers = null;
            dynamic trigger = null;
            try {
                // The executable is checked before any COM work, so an unprotected image fails
                // without contacting Task Scheduler.
                if (!IsProtectedInstallExecutable(executable, out failure)) return false;

                service = ConnectTaskScheduler();
                // Only the root folder "\\" is searched, so a task with this name in a subfolder
                // is reported as absent.
                folder = service.GetFolder("\\");
                task = folder.GetTask(name);
                if (task == null) { failure = "task is absent"; return false; }
                if (!string.Equals(System.Convert.ToString(task.Name), name, StringComparison.Ordinal)) { failure = "registered task name differs"; return false; }
                if (!System.Convert.ToBoolean(task.Enabled)) { failure = "registered task is disabled"; return false; }
                definition = task.Definition;
                principal = definition.Principal;
                if (System.Convert.ToInt32(principal.RunLevel) != 1) { failure = "principal run level is not HighestAvailable"; return false; }
                if (System.Convert.ToInt32(principal.LogonType) != 3) { failure = "principal logon type is not InteractiveToken"; return false; }
                // Both sides are compared as SIDs, so an account name and its SID string count as
                // the same principal.
                if (!string.Equals((string)NormalizeIdentityToSid(System.Convert.ToString(principal.UserId)), GetCurrentUserSid(), StringComparison.OrdinalIgnoreCase)) { failure = "principal identity differs from the installing user"; return false; }
                actions = definition.Actions;
                if (System.Convert.ToInt32(actions.Count) != 1) { failure = "task must contain exactly one action"; return false; }
                // Task Scheduler collections are 1-based, so Item(1) is the single action the
                // count check above guarantees.
                action = actions.Item(1);
                if (System.Convert.ToInt32(action.Type) != 0) { failure = "task action is not an executable action"; return false; }
                if (!PathsEqual(System.Convert.ToString(action.Path), executable)) { failure = "task executable path differs from the protected image"; return false; }
                // A null Arguments value becomes empty before Trim, and surrounding spaces are
                // ignored. For example, " --tray " passes, while "--tray --x" fails.
                if (!string.Equals(((string)Convert.ToString(action.Arguments) ?? string.Empty).Trim(), TrayLaunchArgument, StringComparison.Ordinal)) { failure = "task action arguments differ from the canonical tray launch"; return false; }
                if (!PathsEqual(System.Convert.ToString(action.WorkingDirectory), Path.GetDirectoryName(executable))) { failure = "task working directory differs from the protected image directory"; return false; }
                triggers = definition.Triggers;
                if (Convert.ToInt32(triggers.Count) != 1) { failure = "task must contain exactly one trigger"; return false; }
                trigger = triggers.Item(1);
                // For example, "ONSTART" gives 8, the boot trigger type, while "ONLOGON" or any
                // other value gives 9, the logon trigger type. Only type 9 gets the user check
                // below.
                int expectedTriggerKind = triggerKind == "ONSTART" ? 8 : 9;
                dynamic triggerType = System.Convert.ToInt32(trigger.Type);
                if (triggerType != expectedTriggerKind || !System.Convert.ToBoolean(trigger.Enabled)) { failure = "task trigger type or enabled state differs"; return false; }
                if (expectedTriggerKind == 9) {
                    if (!string.Equals((string)NormalizeIdentityToSid(Convert.ToString(trigger.UserId)), GetCurrentUserSid(), StringComparison.OrdinalIgnoreCase)) { failure = "logon trigger identity differs from the installing user"; return false; }
                }
                settings = definition.Settings;
                // The durations are ISO 8601 strings: PT0S means no execution time limit and PT1M
                // means a one-minute restart interval. They are compared as text without regard to
                // case, so an equivalent spelling such as PT60S fails.
                if (!System.Convert.ToBoolean(settings.Enabled) ||
                    !System.Convert.ToBoolean(settings.Hidden) ||
                    System.Convert.ToInt32(settings.MultipleInstances) != 2 ||
                    System.Convert.ToInt32(settings.RestartCount) != 3 ||
                    !string.Equals(Convert.ToString(settings.ExecutionTimeLimit), "PT0S", StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(Convert.ToString(settings.RestartInterval), "PT1M", StringComparison.OrdinalIgnoreCase)) { failure = "task settings differ from the hardened definition"; return false; }
                // The value 7 asks for the owner, group and DACL parts of the descriptor.
                // TaskAclIsRestricted sets failure itself when it rejects them.
                if (!TaskAclIsRestricted((string)Convert.ToString(task.GetSecurityDescriptor(7)), out failure)) return false;
                return true;
            }
            catch (Exception exception) { failure = exception.Message; return false; }
            finally {
                // Every variable is passed here, including those still null because an earlier
                // step returned or threw.
                ReleaseComObject(trigger);
                ReleaseComObject(triggers);
                ReleaseComObject(action);
                ReleaseComObject(actions);
                ReleaseComObject(settings);
                ReleaseComObject(principal);
                ReleaseComObject(definition);
                ReleaseComObject(task);
                ReleaseComObject(folder);
                ReleaseComObject(service);
            }
        }
    }
}
