/*
 * Keeps the tray's logon task in the Task Scheduler root folder registered and checks that the
 * tray executable has not been tampered with. Start arms a thread-pool timer that runs EnforceOnce
 * at once and then on every CheckInterval. Each round checks the registered task. If the check
 * fails, the round re-registers the task through the Task Scheduler COM API and then checks it
 * again. Re-registration is allowed only when this process is elevated and
 * IsProtectedInstallExecutable accepts the image. That check requires the image to sit under a
 * Program Files root, with no reparse points and no untrusted owner or writer on the file, its
 * parent directories or the whole install tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Quarivio.Core.KernelProtection
{
    /// <summary>
    /// Enforces the application's startup registration and repairs tampering.
    /// </summary>
    public partial class StartupEnforcer : IDisposable
    {
        /// <summary>
        /// Creator-owner and owner-rights placeholder SIDs. ValidatePathObject accepts write grants
        /// to them only when the object's real owner is a trusted writer.
        /// </summary>
        private const string CreatorOwnerSid = "S-1-3-0";
        private const string OwnerRightsSid = "S-1-3-4";
        /// <summary>
        /// TrustedInstaller's service SID, matched by exact string as a third trusted writer in
        /// IsTrustedWriterSid.
        /// </summary>
        private const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

        /// <summary>
        /// The logon task, in the root task folder, that starts the tray for the installing user.
        /// </summary>
        private const string TaskName = "Quarivio Tray";

        /// <summary>
        /// Owner and group Administrators, inheritance blocked, full access for SYSTEM and
        /// Administrators only: the shape TaskAclIsRestricted accepts.
        /// </summary>
        private const string RestrictedTaskSddl = "O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)";

        /// <summary>
        /// Guards only the _running and _timer pair in Start and Stop. Enforcement rounds never
        /// take this lock.
        /// </summary>
        private readonly object _lock = new object();
        private System.Threading.Timer _timer;
        /// <summary>
        /// 1 while a round is in progress, set and cleared with Interlocked so a timer tick that
        /// fires during a long round returns at once instead of running a second round.
        /// </summary>
        private int _enforcing;
        /// <summary>
        /// The last "validation / repair" failure text that was logged, so an unchanged
        /// unrepairable state is not logged again on each round. Any successful round resets it to
        /// null.
        /// </summary>
        private string _lastReportedFailure;
        /// <summary>
        /// Volatile because timer callbacks on pool threads read it outside the lock.
        /// </summary>
        private volatile bool _running;
        private bool _disposed;

        public bool IsRunning => _running;

        /// <summary>
        /// Checks the logon task at once and then every CheckInterval.
        /// </summary>
        public void Start()
        {
            // Checking _disposed and _running under the lock makes repeated Start calls harmless
            // and keeps two timers from being created.
            lock (_lock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(StartupEnforcer));
                if (_running) return;
                _running = true;
                // A due time of zero runs the first round right away on a pool thread.
                // CheckInterval is read only here, so changing it later has no effect until Stop
                // and Start.
                _timer = new System.Threading.Timer(_ => EnforceOnce(), null, TimeSpan.Zero, CheckInterval);
            }
            try { Logging.EventLogger.Instance.Info("StartupEnforcer", "Armed"); } catch { }
        }

        public void Stop()
        {
            // The timer is taken out under the lock but disposed outside it. A callback already in
            // flight may still finish after Stop returns, and the _running check at the top of
            // EnforceOnce stops callbacks that start later.
            System.Threading.Timer timer;
            lock (_lock)
            {
                if (!_running) return;
                _running = false;
                timer = _timer;
                _timer = null;
            }
            try { timer?.Dispose(); } catch { }
            try { Logging.EventLogger.Instance.Info("StartupEnforcer", "Disarmed"); } catch { }
        }

        /// <summary>
        /// Validates the registered logon task against the hardened definition. A missing or
        /// altered task is re-registered when this process is elevated and runs from a protected
        /// install, then validated again. Overlapping rounds are skipped.
        /// </summary>
        private void EnforceOnce()
        {
            // Ticks that arrive after Stop return without doing any work.
            if (!_running) return;
            // Exchange returns the old value, so only the caller that moves the flag from 0 to 1
            // goes on. For example, with a 2-minute interval and a 3-minute round, the second tick
            // sees 1 and skips.
            if (System.Threading.Interlocked.Exchange(ref _enforcing, 1) == 1) return;
            try
            {
                // May be null when the main module cannot be read. Repair then fails at the
                // "executable path is empty" check.
                string executable = SafeGetExePath();
                string failure;
                if (ValidateRegisteredTask(TaskName, executable, "ONLOGON", out failure))
                {
                    _lastReportedFailure = null;
                    return;
                }

                string repairFailure;
                if (!TryRepairLogonTask(executable, out repairFailure))
                {
                    // The same unrepairable state is logged once, not on every round.
                    string report = failure + " / " + repairFailure;
                    // Ordinal comparison of the combined text. If either reason changes, the
                    // warning is logged again, so a new cause is never hidden by an old one.
                    if (!string.Equals(report, _lastReportedFailure, StringComparison.Ordinal))
                    {
                        _lastReportedFailure = report;
                        try { Logging.EventLogger.Instance.Warning("StartupEnforcer", "Logon task failed validation (" + failure + ") and was not repaired: " + repairFailure); } catch { }
                    }
                    return;
                }
                _lastReportedFailure = null;
                try { Logging.EventLogger.Instance.Warning("StartupEnforcer", "Logon task failed validation and was re-registered: " + failure); } catch { }
                // Validates the task again after a successful registration, because registration
                // only proves the COM call returned a task.
                if (ValidateRegisteredTask(TaskName, executable, "ONLOGON", out failure))
                {
                    try { Logging.EventLogger.Instance.Info("StartupEnforcer", "Logon task repaired"); } catch { }
                }
                else
                {
                    try { Logging.EventLogger.Instance.Warning("StartupEnforcer", "Repaired logon task still fails validation: " + failure); } catch { }
                }
            }
            catch (Exception ex)
            {
                try { Logging.EventLogger.Instance.Warning("StartupEnforcer", "Enforcement round failed: " + ex.GetBaseException().Message); } catch { }
            }
            finally
            {
                // Cleared in finally so an exception thrown during a round cannot leave later
                // rounds skipped forever.
                System.Threading.Interlocked.Exchange(ref _enforcing, 0);
            }
        }

        /// <summary>
        /// Registers (or replaces) the logon task with exactly the definition ValidateRegisteredTask
        /// expects. Refused unless the image is a protected install and the process is elevated.
        /// </summary>
        private static bool TryRepairLogonTask(string executable, out string failure)
        {
            failure = null;
            // The install-path check comes before the elevation test. A tampered or relocated
            // image is therefore refused even in an elevated process.
            if (!IsProtectedInstallExecutable(executable, out failure)) return false;
            string userSid = GetCurrentUserSid();
            if (string.IsNullOrEmpty(userSid)) { failure = "current user SID is unavailable"; return false; }
            try
            {
                // Elevation is judged by the current token's Administrators membership. Under UAC,
                // a filtered token fails this test, and the method reports that it needs an
                // elevated process.
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                    {
                        failure = "repair needs an elevated process";
                        return false;
                    }
                }
            }
            catch (Exception ex) { failure = "elevation check failed: " + ex.Message; return false; }

            // Each COM object is held in its own local so the finally block can release every one,
            // even the objects obtained before a throw.
            dynamic service = null;
            dynamic folder = null;
            dynamic definition = null;
            dynamic principal = null;
            dynamic settings = null;
            dynamic triggers = null;
            dynamic trigger = null;
            dynamic actions = null;
            dynamic action = null;
            dynamic registered = null;
            try
            {
                service = ConnectTaskScheduler();
                folder = service.GetFolder("\\");
                definition = service.NewTask(0);
                principal = definition.Principal;
                // The principal and the trigger are both bound to the current user's SID, so the
                // task runs only at that user's logon.
                principal.UserId = userSid;
                principal.LogonType = 3;
                principal.RunLevel = 1;
                settings = definition.Settings;
                settings.Enabled = true;
                settings.Hidden = true;
                settings.MultipleInstances = 2;
                settings.RestartCount = 3;
                settings.RestartInterval = "PT1M";
                // PT0S is an ISO 8601 duration of zero, which Task Scheduler treats as no time
                // limit, so a tray process that runs for a long time is never stopped.
                settings.ExecutionTimeLimit = "PT0S";
                triggers = definition.Triggers;
                trigger = triggers.Create(9);
                trigger.UserId = userSid;
                trigger.Enabled = true;
                actions = definition.Actions;
                action = actions.Create(0);
                action.Path = executable;
                action.Arguments = TrayLaunchArgument;
                // The working directory is the install directory, which
                // IsProtectedInstallExecutable has just checked.
                action.WorkingDirectory = Path.GetDirectoryName(executable);
                // 6 is TASK_CREATE_OR_UPDATE and 3 is TASK_LOGON_INTERACTIVE_TOKEN.
                registered = folder.RegisterTaskDefinition(TaskName, definition, 6, null, null, 3, RestrictedTaskSddl);
                // Success only means Task Scheduler returned a registered task. The caller checks
                // its contents again afterwards.
                return registered != null;
            }
            catch (Exception ex) { failure = "task registration failed: " + ex.Message; return false; }
            finally
            {
                // Releases the objects in the reverse of the order they were obtained. Null
                // entries are skipped, which covers a failure partway through.
                ReleaseComObject(registered);
                ReleaseComObject(action);
                ReleaseComObject(actions);
                ReleaseComObject(trigger);
                ReleaseComObject(triggers);
                ReleaseComObject(settings);
                ReleaseComObject(principal);
                ReleaseComObject(definition);
                ReleaseComObject(folder);
                ReleaseComObject(service);
            }
        }

        /// <summary>
        /// Period of the enforcement timer. It is only read when Start is called.
        /// </summary>
        public TimeSpan CheckInterval { get; set; } = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Accepts a task security descriptor only when it is owned by
        /// Administrators, is protected from inheritance and grants access
        /// to exactly SYSTEM and Administrators.
        /// </summary>
        private static bool TaskAclIsRestricted(string sddl, out string failure)
        {
            failure = null;
            try
            {
                // The constructor throws on malformed SDDL, and the catch below turns that into a
                // validation failure.
                var descriptor = new RawSecurityDescriptor(sddl);
                if (descriptor.Owner == null || descriptor.Group == null ||
                    !string.Equals(descriptor.Owner.Value, "S-1-5-32-544", StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(descriptor.Group.Value, "S-1-5-32-544", StringComparison.OrdinalIgnoreCase))
                {
                    failure = "task ACL owner or group is not Administrators";
                    return false;
                }

                // Requires the SDDL "P" flag, so entries inherited from the task folder cannot add
                // grants.
                if ((descriptor.ControlFlags & ControlFlags.DiscretionaryAclProtected) == 0)
                {
                    failure = "task ACL inheritance is not protected";
                    return false;
                }

                // Exactly two entries, together with the duplicate checks below, leaves room for
                // just one SYSTEM entry and one Administrators entry. For example,
                // "(A;;FA;;;SY)(A;;FA;;;SY)" fails with "repeats SYSTEM".
                if (descriptor.DiscretionaryAcl == null || descriptor.DiscretionaryAcl.Count != 2)
                {
                    failure = "task ACL does not contain exactly two entries";
                    return false;
                }

                bool sawSystem = false;
                bool sawAdministrators = false;

                var aces = descriptor.DiscretionaryAcl.GetEnumerator();
                while (aces.MoveNext())
                {
                    var common = aces.Current as CommonAce;
                    // Deny entries, object entries, entries with any inheritance or audit flags,
                    // and entries whose mask is not one of the two accepted values are all
                    // rejected. Each of them makes the entry noncanonical.
                    if (common == null ||
                        common.AceQualifier != AceQualifier.AccessAllowed ||
                        common.AceFlags != AceFlags.None ||
                        (common.AccessMask != 0x10000000 &&
                         common.AccessMask != 0x1F01FF))
                    {
                        failure = "task ACL contains a noncanonical access entry";
                        return false;
                    }

                    var sid = common.SecurityIdentifier.Value;
                    if (string.Equals(sid, "S-1-5-18", StringComparison.OrdinalIgnoreCase))
                    {
                        if (sawSystem) { failure = "task ACL repeats SYSTEM"; return false; }
                        sawSystem = true;
                    }
                    else if (string.Equals(sid, "S-1-5-32-544", StringComparison.OrdinalIgnoreCase))
                    {
                        if (sawAdministrators) { failure = "task ACL repeats Administrators"; return false; }
                        sawAdministrators = true;
                    }
                    else
                    {
                        failure = "task ACL grants access to an untrusted principal: " + sid;
                        return false;
                    }
                }

                if (!sawSystem || !sawAdministrators)
                {
                    failure = "task ACL is missing SYSTEM or Administrators";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                failure = "task ACL could not be validated: " + ex.Message;
                return false;
            }
        }

        internal static bool IsProtectedInstallExecutable(string executable, out string failure)
        {
            failure = null;
            try
            {
                if (string.IsNullOrWhiteSpace(executable)) { failure = "executable path is empty"; return false; }
                // Makes the path absolute and strips trailing separators, so the later prefix and
                // equality checks compare paths in the same form.
                var full = NormalizePath(executable);
                if (!Path.IsPathRooted(full) || !File.Exists(full)) { failure = "executable is missing or is not an absolute path"; return false; }

                string root;
                // This is a prefix test only. The walk below also confirms that a real directory
                // on the way up equals that root.
                if (!TryGetProgramFilesRoot(full, out root))
                {
                    failure = "executable is outside a protected Program Files root"; return false;
                }

                // The executable is validated as a file. Each directory above it is then validated
                // as a directory.
                if (!ValidatePathObject(full, false, out failure)) return false;
                var install = Path.GetDirectoryName(full);
                var parent = new DirectoryInfo(install);
                bool sawExactRoot = false;

                // Whole-segment containment only. A sibling such as
                // "Program Files Evil" cannot masquerade as "Program Files".
                while (parent != null)
                {
                    // Each ancestor, including the Program Files root itself, is checked before
                    // the equality test. For C:\Program Files\Vendor\app.exe, the walk checks
                    // Vendor, then C:\Program Files, and stops there.
                    if (!ValidatePathObject(parent.FullName, true, out failure)) return false;
                    if (PathsEqual(parent.FullName, root)) { sawExactRoot = true; break; }
                    parent = parent.Parent;
                }
                // Reached when the walk climbs past the drive root without any directory equal to
                // the matched root.
                if (!sawExactRoot) { failure = "install directory did not resolve beneath Program Files"; return false; }

                // The directory chain alone is not enough, because a writable file or subfolder
                // elsewhere in the install could still be loaded. The whole tree below the install
                // directory is checked too.
                return ValidateInstallTree(install, out failure);
            }
            catch (Exception ex)
            {
                failure = "install path validation failed: " + ex.Message;
                return false;
            }
        }

        private static bool ValidateInstallTree(string installDirectory, out string failure)
        {
            failure = null;
            // An explicit stack gives a depth-first walk with no recursion, so deep trees cannot
            // overflow the call stack.
            var directories = new Stack<string>();
            directories.Push(installDirectory);
            int validated = 0;
            try
            {
                while (directories.Count > 0)
                {
                    var directory = directories.Pop();
                    foreach (var child in Directory.EnumerateFileSystemEntries(directory))
                    {
                        // Counts every file and directory in the whole walk, not per folder. The
                        // 8193rd entry fails validation instead of letting a very large tree hold
                        // up a round.
                        if (++validated > 8192) { failure = "install tree exceeds the bounded ACL validation limit"; return false; }
                        var attributes = File.GetAttributes(child);
                        // Reparse points are rejected before the ACL check and before the walk
                        // descends, so junctions and symbolic links are never followed out of the
                        // install.
                        if ((attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            failure = "install tree contains a reparse point: " + child; return false;
                        }
                        bool isDirectory = (attributes & FileAttributes.Directory) != 0;
                        if (!ValidatePathObject(child, isDirectory, out failure)) return false;
                        // Only real directories are pushed, and only after their own ACL has
                        // passed.
                        if (isDirectory) directories.Push(child);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any I/O error fails the whole check, including access denied or an entry deleted
                // during the walk. A partly walked tree is never accepted.
                failure = "install tree could not be fully validated: " + ex.Message;
                return false;
            }
        }

        private static bool ValidatePathObject(string path, bool isDirectory, out string failure)
        {
            failure = null;
            try
            {
                var attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    failure = "reparse points are forbidden in the autostart trust path: " + path;
                    return false;
                }

                // Only the owner and DACL sections are read. The audit section is not needed for
                // this check.
                FileSystemSecurity security = isDirectory
                    ? new DirectoryInfo(path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner)
                    : new FileInfo(path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);

                var ownerValue = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                if (ownerValue == null || !IsTrustedWriterSid(ownerValue.Value))
                {
                    failure = "untrusted owner on autostart trust path: " + path;
                    return false;
                }

                // Inherited and explicit rules are both examined, because an inherited grant gives
                // write access just as well as an explicit one.
                foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    // Deny rules and allow rules without write-like rights are ignored. A
                    // read-only grant to Users, for example, passes.
                    if (rule.AccessControlType != AccessControlType.Allow || !HasWriteAuthority(rule.FileSystemRights))
                        continue;
                    var identity = rule.IdentityReference as SecurityIdentifier;
                    // A rule whose identity could not be mapped to a SID becomes an empty string,
                    // which fails the trusted-writer test below.
                    var sidValue = identity?.Value ?? string.Empty;
                    // Despite their SIDs, the creator/owner placeholders are
                    // variable identities. They are safe only when materialized
                    // to a trusted owner, so do not whitelist the placeholder
                    // SID itself as an exact writer.
                    if (!IsTrustedWriterSid(sidValue) &&
                        !((string.Equals(sidValue, CreatorOwnerSid, StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(sidValue, OwnerRightsSid, StringComparison.OrdinalIgnoreCase)) &&
                          IsTrustedWriterSid(ownerValue.Value)))
                    {
                        failure = "writable by an untrusted principal (" + sidValue + "): " + path;
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                failure = "ACL validation failed for " + path + ": " + ex.Message;
                return false;
            }
        }

        // Write-like, including delete, ownership, append/create, and security
        // mutation.
        internal static bool HasWriteAuthority(FileSystemRights rights)
        {
            // These flags follow the overlapping bits of FileSystemRights. Any one write-like bit
            // is enough for a true result, and a rights value of zero returns false.
            const uint writeLike = 0x00000002 | 0x00000004 | 0x00000010 | 0x00000040 | 0x00000100 |
                                   0x00010000 | 0x00040000 | 0x00080000;
            const uint genericWriteOrAll = 0x40000000 | 0x10000000;
            // The cast is unchecked because the generic bits set the top of the 32-bit value,
            // which is negative as an int.
            uint value = unchecked((uint)rights);
            return (value & writeLike) != 0 || (value & genericWriteOrAll) != 0;
        }

        private static bool IsTrustedWriterSid(string sid)
        {
            return string.Equals(sid, "S-1-5-18", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(sid, "S-1-5-32-544", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(sid, TrustedInstallerSid, StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryGetProgramFilesRoot(string fullPath, out string matchedRoot)
        {
            matchedRoot = null;
            foreach (var root in GetProgramFilesRoots())
            {
                // A separator is appended before the prefix test. "C:\Program Files\" therefore
                // does not match "C:\Program Files (x86)\App\app.exe", because a space follows the
                // shared text in that path.
                var prefix = root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? root : root + Path.DirectorySeparatorChar;
                if (fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { matchedRoot = root; return true; }
            }
            return false;
        }

        private static IEnumerable<string> GetProgramFilesRoots()
        {
            // Duplicates are dropped case-insensitively after normalization. On a 64-bit system
            // several sources name the same directory.
            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // ProgramW6432 supplies the 64-bit root even in a 32-bit process, where ProgramFiles
            // names the x86 folder.
            AddProgramFilesRoot(roots, Environment.GetEnvironmentVariable("ProgramW6432"));
            AddProgramFilesRoot(roots, Environment.GetEnvironmentVariable("ProgramFiles"));
            AddProgramFilesRoot(roots, Environment.GetEnvironmentVariable("ProgramFiles(x86)"));
            AddProgramFilesRoot(roots, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            AddProgramFilesRoot(roots, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
            return roots;
        }

        private static void AddProgramFilesRoot(HashSet<string> roots, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // A value that Path.GetFullPath rejects is skipped, so one bad environment variable
            // cannot stop the other roots from loading.
            try { roots.Add(NormalizePath(path)); } catch { }
        }

        private static string GetCurrentUserSid()
        {
            // Returns null instead of throwing. TryRepairLogonTask treats null and empty as
            // "current user SID is unavailable".
            try { return WindowsIdentity.GetCurrent()?.User?.Value; }
            catch { return null; }
        }

        private static string NormalizeIdentityToSid(string identity)
        {
            if (string.IsNullOrWhiteSpace(identity)) return null;
            // Takes the input as an SDDL SID string first, then falls back to resolving it as an
            // account name. Returns null when both attempts fail.
            try { return new SecurityIdentifier(identity).Value; }
            catch
            {
                try { return ((SecurityIdentifier)new NTAccount(identity).Translate(typeof(SecurityIdentifier))).Value; }
                catch { return null; }
            }
        }

        private static bool PathsEqual(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            // Both sides are normalized, so "C:\Program Files\" and "c:\program files" compare
            // equal. An invalid path counts as unequal instead of throwing.
            try { return string.Equals(NormalizePath(left), NormalizePath(right), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        private static string NormalizePath(string path)
        {
            // Only trailing separators are removed. Case is kept, and callers compare
            // case-insensitively.
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static void ReleaseComObject(object value)
        {
            if (value == null) return;
            // FinalReleaseComObject drops every reference held by the runtime wrapper. Values that
            // are not COM objects are left alone.
            try { if (Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value); } catch { }
        }

        private static string SafeGetExePath()
        {
            // Reading the main module can throw, for example on access denied. Null is returned
            // instead.
            try { return Process.GetCurrentProcess().MainModule.FileName; }
            catch { return null; }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Set before Stop, so a later Start throws ObjectDisposedException and a second
            // Dispose does nothing.
            _disposed = true;
            Stop();
        }
    }
}
