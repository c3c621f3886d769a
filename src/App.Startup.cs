using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Quarivio.Core;
using Quarivio.Core.Fleet;
using Quarivio.Core.KernelProtection;
using Quarivio.Identity;
using Quarivio.Views;

namespace Quarivio;

/// <summary>
/// The start sequence: command-line modes first (no UI, no single-instance lock), the vault mode
/// (no lock, no engine), then one running instance, the theme, the engines composed in the
/// background, setup or sign-in, licence admission behind the splash, the authenticated services
/// and the main window.
/// </summary>
public partial class App
{
    /// <summary>The logon task and the watchdog start the program to the tray with this argument.</summary>
    internal const string TrayArgument = StartupEnforcer.TrayLaunchArgument;
    /// <summary>A relaunch after sign-out or revocation; it waits for the ending process to let go.</summary>
    internal const string LockedRelaunchArgument = "--locked-relaunch";
    internal const string ProvisionOfficialConsumerArgument = "--provision-official-consumer";
    internal const string LicenseKeyArgument = "--license-key";
    internal const string UnattendedArgument = "--unattended";
    internal const string MigrateRetiredLocalAuthorityArgument = "--migrate-retired-local-authority";
    internal const string OwnerProvisioningPreflightArgument = "--owner-provisioning-preflight";
    /// <summary>The vault alone, which stays available after a licence expires (PersonalToolsView names it).</summary>
    internal const string VaultArgument = "--vault";

    private const string InstanceMutexName = @"Local\Quarivio.SingleInstance";
    private const string ActivateEventName = @"Local\Quarivio.SingleInstance.Activate";
    private static readonly TimeSpan LockedRelaunchWait = TimeSpan.FromSeconds(30);

    private Mutex? _instanceMutex;
    private bool _ownsInstance;
    private EventWaitHandle? _activateEvent;
    private RegisteredWaitHandle? _activateWait;
    private bool _interactive;
    private int _sessionEnding;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        string[] args = e.Args ?? Array.Empty<string>();

        // The update host and the watchdog's child copy run without any window or lock.
        if (UpdateService.TryRunUpdateHost(args, out int hostExitCode) ||
            WatchdogSentinel.TryRunSentinelHost(args, out hostExitCode))
        {
            Shutdown(hostExitCode);
            return;
        }

        // 1. Command-line modes: each runs its operation and exits with its code.
        if (TryRunCommandLineMode(args, out int exitCode))
        {
            Shutdown(exitCode);
            return;
        }

        // The vault mode: the theme and the vault-only view in a plain window, with no lock, no
        // sign-in and no engine; the program ends when that window closes.
        if (args.Contains(VaultArgument, StringComparer.Ordinal))
        {
            try { DxTheme.Apply(QuarivioSettings.Current.ThemeMode); }
            catch { DxTheme.Apply(DxThemeMode.Dark); }
            var vaultWindow = new Window { Title = "Quarivio vault", Width = 960, Height = 720, Content = new PersonalToolsView(vaultOnly: true) };
            vaultWindow.SetResourceReference(Window.BackgroundProperty, "DxSurface");
            vaultWindow.SetResourceReference(Window.ForegroundProperty, "DxText");
            vaultWindow.Show();
            return;
        }

        // 2. One running instance. A second start brings the first to the front; a tray start
        // (logon task, watchdog) only leaves quietly.
        bool trayLaunch = args.Contains(TrayArgument, StringComparer.Ordinal);
        bool lockedRelaunch = args.Contains(LockedRelaunchArgument, StringComparer.Ordinal);
        if (!TryAcquireSingleInstance(lockedRelaunch ? LockedRelaunchWait : TimeSpan.Zero))
        {
            if (!trayLaunch) SignalRunningInstance();
            Shutdown(0);
            return;
        }
        _interactive = true;
        // Dialogs come before the main window, and closing the main window hides it to the tray.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // 3. The theme before any window: LoginDialog paints itself only through the Dx* brushes.
        try { DxTheme.Apply(QuarivioSettings.Current.ThemeMode); }
        catch { DxTheme.Apply(DxThemeMode.Dark); }

        _ = RunInteractiveStartupAsync(trayLaunch);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_interactive)
        {
            LicenseHeartbeatService.LicenseRevoked -= OnLicenseRevoked;
            // A backstop for exits that bypass the tray's Exit (an update prompt's Shutdown).
            try { QuarivioEngine.Shutdown(); } catch { }
        }
        try { _activateWait?.Unregister(null); } catch { }
        try { _activateEvent?.Dispose(); } catch { }
        if (_ownsInstance)
        {
            try { _instanceMutex?.ReleaseMutex(); } catch { }
        }
        try { _instanceMutex?.Dispose(); } catch { }
        base.OnExit(e);
    }

    /// <summary>
    /// Starts a fresh process that opens at sign-in once this one has exited. Called after the
    /// engines are shut down and before the application shuts down.
    /// </summary>
    internal static void RequestLockedRelaunch()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            var startInfo = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            startInfo.ArgumentList.Add(LockedRelaunchArgument);
            using (Process.Start(startInfo)) { }
        }
        catch { }
    }

    // ------------------------------------------------------------------
    // Interactive start
    // ------------------------------------------------------------------

    private async Task RunInteractiveStartupAsync(bool trayLaunch)
    {
        LoggingInSplash? splash = null;
        try
        {
            // 4. The credential store, handed to the engine before Initialize.
            UserCredentialStore? store = null;
            try { store = new UserCredentialStore(); } catch { }
            QuarivioEngine.SetPreCreatedUsers(store);

            // 5. Engine composition in the background, from the first moment.
            Task engineInit = Task.Run(QuarivioEngine.Initialize);
            try { JitPrewarmer.StartInBackground(); } catch { }

            UserAccount? user = null;
            while (true)
            {
                // 6. First run or sign-in.
                bool firstSetup = !QuarivioSettings.Current.SetupCompleted;
                string? ownerEnrollmentCode = null;
                user = null;
                if (firstSetup)
                {
                    if (LicenseConfig.IsUnattendedActivationRequested())
                        user = await FleetProvisioning.TryActivateAsync(store, engineInit);
                    if (user == null)
                    {
                        SetupWizard wizard;
                        try { wizard = new SetupWizard(store); }
                        catch (CredentialStoreUnavailableException ex)
                        {
                            MessageBox.Show(ex.Message, "Quarivio", MessageBoxButton.OK, MessageBoxImage.Error);
                            Shutdown(1);
                            return;
                        }
                        wizard.ShowDialog();
                        ownerEnrollmentCode = wizard.TakeOwnerEnrollmentCode();
                        if (!wizard.CompletedOk)
                        {
                            Shutdown(0);
                            return;
                        }
                        user = wizard.CreatedUser;
                    }
                }
                if (user == null)
                {
                    var login = new LoginDialog(store);
                    if (login.ShowDialog() != true || login.AuthenticatedUser == null)
                    {
                        Shutdown(0);
                        return;
                    }
                    user = login.AuthenticatedUser;
                }

                // 7. Licence admission behind the splash.
                splash = new LoggingInSplash();
                splash.SetUserName(user.Username);
                splash.Show();
                var admission = await AdmitAsync(user, firstSetup, ownerEnrollmentCode, engineInit, splash);
                ownerEnrollmentCode = null;
                if (admission.Action == CompletedStartupAdmissionAction.ResetAndReenroll)
                {
                    // The authority refused this installation's binding: the setup starts again.
                    QuarivioSettings.TryUpdateAndCommit(s => s.SetupCompleted = false, out _);
                    splash.Close();
                    splash = null;
                    MessageBox.Show(admission.Reason + "\n\nSet up this device again to continue.",
                        "Quarivio", MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue;
                }
                if (admission.Action == CompletedStartupAdmissionAction.BlockPreserve)
                {
                    splash.Close();
                    splash = null;
                    MessageBox.Show(admission.Reason, "Quarivio", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Shutdown(1);
                    return;
                }
                user = admission.User ?? user;
                break;
            }

            // 8. The authenticated services; a revocation ends the session.
            LicenseHeartbeatService.LicenseRevoked += OnLicenseRevoked;
            if (!QuarivioEngine.StartAuthenticatedServices(out string? serviceError))
            {
                splash.Close();
                splash = null;
                MessageBox.Show(serviceError ?? "Protected services could not start.", "Quarivio",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown(1);
                return;
            }

            // 9. UI hooks into the engines.
            var threatActions = QuarivioEngine.ThreatActions;
            if (threatActions != null)
            {
                threatActions.PromptMinSeverity = QuarivioSettings.Current.PromptMinSeverity;
                threatActions.DefaultPolicyHigh = QuarivioSettings.Current.AutoBlockCritical
                    ? ThreatResponseAction.AutoQuarantineAndBlock
                    : ThreatResponseAction.PromptUser;
                threatActions.UserPromptHandler = threat => Dispatcher.InvokeAsync(() =>
                {
                    var prompt = new ThreatResponseNotification(threat);
                    prompt.Show();
                    return prompt.WaitForUserAsync();
                }).Task.Unwrap();
            }

            // 10. The window.
            var window = new global::Quarivio.MainWindow(user);
            MainWindow = window;
            if (trayLaunch)
            {
                // The window stays hidden, but its Loaded wiring (status, toasts, update and
                // remote-support prompts) runs now instead of when the user first opens it.
                new WindowInteropHelper(window).EnsureHandle();
                window.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent));
            }
            else
                window.Show();
            splash.Close();
            splash = null;
            StartActivationListener();

            // 11. The engine runtimes, now that the window has a handle and the plan is known.
            var settings = QuarivioSettings.Current;
            await Task.Run(() =>
            {
                EngineControl.ReconcileAll(settings);
                EngineControl.ApplyDns(settings.DnsProtectionEnabled);
            });
        }
        catch (Exception ex)
        {
            try { splash?.Close(); } catch { }
            if (MainWindow is global::Quarivio.MainWindow) return;
            MessageBox.Show("Quarivio could not start: " + ex.Message, "Quarivio",
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    private readonly struct Admission
    {
        internal Admission(CompletedStartupAdmissionAction action, string reason, UserAccount? user = null)
        {
            Action = action;
            Reason = reason;
            User = user;
        }

        internal CompletedStartupAdmissionAction Action { get; }
        internal string Reason { get; }
        internal UserAccount? User { get; }
    }

    /// <summary>
    /// Runs the licence check for the signed-in account and admits the session only as
    /// ClassifyCompletedStartupOutcome and the matching session rule allow. A first setup is
    /// committed as completed only once it is admitted.
    /// </summary>
    private async Task<Admission> AdmitAsync(UserAccount user, bool firstSetup, string? ownerEnrollmentCode,
        Task engineInit, LoggingInSplash splash)
    {
        try { await engineInit; }
        catch (Exception ex)
        {
            return new Admission(CompletedStartupAdmissionAction.BlockPreserve,
                "Protection could not start, so the licence could not be verified: " + ex.GetBaseException().Message);
        }
        string deviceId = QuarivioEngine.FleetIdentity?.DeviceId ?? string.Empty;
        string connectionId = QuarivioEngine.FleetIdentity?.ConnectionId ?? string.Empty;
        if (string.IsNullOrEmpty(deviceId))
        {
            return new Admission(CompletedStartupAdmissionAction.BlockPreserve,
                "The protected device identity is not ready, so the licence could not be verified.");
        }
        if (!UsernameIdentity.TryNormalize(user.Username, out string canonical, out _))
        {
            return new Admission(CompletedStartupAdmissionAction.BlockPreserve,
                "The signed-in account name is not valid.");
        }

        var client = new LicenseClient();
        var progress = new Progress<string>(splash.SetStatus);
        string? migrationError = await RunOwnerMigrationAsync(client, user, canonical, deviceId, connectionId, splash, progress);

        LicenseResult result = await client.ValidateExistingOrBootstrapAsync(
            progress, CancellationToken.None, ownerEnrollmentCode, canonical, deviceId, connectionId);
        ownerEnrollmentCode = null;

        UserAccount? boundUser = null;
        if (result?.Status == LicenseStatus.Verified)
        {
            string? bindError;
            (boundUser, bindError) = await EnsureServerBoundIdentityAsync(client, user, canonical, deviceId);
            if (bindError != null)
                return new Admission(CompletedStartupAdmissionAction.BlockPreserve, bindError);
        }

        QuarivioSettings snapshot = QuarivioSettings.SnapshotCurrent(out long generation);
        // A first setup is judged as it will be once committed as completed.
        if (firstSetup) snapshot.SetupCompleted = true;
        DateTime now = DateTime.UtcNow;
        bool graceStillValid = result?.Status == LicenseStatus.OfflineGrace &&
                               IsOfflineGraceEligible(snapshot, canonical, now);
        var action = ClassifyCompletedStartupOutcome(result, graceStillValid);
        bool admitted =
            (action == CompletedStartupAdmissionAction.AdmitVerified && IsVerifiedRunningSessionEligible(snapshot, canonical, now)) ||
            (action == CompletedStartupAdmissionAction.AdmitOfflineGrace && graceStillValid);
        if (!admitted)
        {
            string reason = result == null
                ? "The licence check produced no result."
                : action is CompletedStartupAdmissionAction.AdmitVerified or CompletedStartupAdmissionAction.AdmitOfflineGrace
                    ? "The licence was verified, but this account's exact server-bound session could not be confirmed."
                    : LicenseHeartbeatService.BuildRevalidationBlockReason(result);
            if (migrationError != null) reason += "\n\n" + migrationError;
            return new Admission(action == CompletedStartupAdmissionAction.ResetAndReenroll
                ? CompletedStartupAdmissionAction.ResetAndReenroll
                : CompletedStartupAdmissionAction.BlockPreserve, reason);
        }

        if (firstSetup &&
            !QuarivioSettings.TryUpdateAndCommitIfGeneration(generation, s => s.SetupCompleted = true, out string commitError))
        {
            return new Admission(CompletedStartupAdmissionAction.BlockPreserve,
                "The completed setup could not be saved: " + commitError);
        }
        return new Admission(action, string.Empty, boundUser);
    }

    /// <summary>
    /// A verified licence runs for one exact server-bound account. When the settings do not name
    /// this account yet, the authority binds it to this device, its server role is committed to
    /// the local account and the name is recorded, all while the same key and token stay active.
    /// </summary>
    private static async Task<(UserAccount? User, string? Error)> EnsureServerBoundIdentityAsync(
        LicenseClient client, UserAccount user, string canonical, string deviceId)
    {
        QuarivioSettings settings = QuarivioSettings.SnapshotCurrent(out _);
        if (HasExactServerBoundIdentity(settings, canonical)) return (null, null);

        string key = settings.LicenseKey;
        string protectedToken = settings.LicenseToken;
        var (ok, reason, role) = await client.EnsureCurrentDeviceFleetBindingAsync(key, deviceId, canonical);
        if (!ok) return (null, reason ?? "The licensing authority did not bind this account to this device.");
        if (!LicenseHeartbeatService.TrySynchronizeAuthoritativeRole(
                QuarivioEngine.Users, canonical, role, FleetManagementAuthorization.Current,
                out _, out string? roleError))
        {
            return (null, roleError);
        }
        if (!QuarivioSettings.TryUpdateAndCommit(s =>
            {
                if (!string.Equals(s.LicenseKey, key, StringComparison.Ordinal) ||
                    !string.Equals(s.LicenseToken, protectedToken, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("The activation changed before the account binding was recorded.");
                }
                s.LastServerBoundUsername = canonical;
            }, out string commitError))
        {
            return (null, "The server-bound account could not be saved: " + commitError);
        }
        return (QuarivioEngine.Users?.GetUser(user.Username), null);
    }

    /// <summary>
    /// Moves a device still on the retired local authority to the official one: the activation is
    /// staged and finalized with the official authority (an Owner supplies a one-time code), the
    /// authority confirms the same account and role, the protected registry is switched by an
    /// elevated run of this program, and the staged token is promoted. Returns null when nothing
    /// was pending or the move completed, otherwise why it did not; the licence check that follows
    /// decides the session either way.
    /// </summary>
    private static async Task<string?> RunOwnerMigrationAsync(LicenseClient client, UserAccount user, string canonical,
        string deviceId, string connectionId, Window splash, IProgress<string> progress)
    {
        if (!LicenseConfig.TryReadRetiredLocalAuthorityMigrationState(out RetiredLocalAuthorityMigrationState? source))
            return null;
        string hwid = new AdminAuthenticator().GetLocalHardwareIdentity()?.HardwareId ?? string.Empty;
        if (source.Kind == RetiredLocalAuthorityMigrationStateKind.Complete)
        {
            // The registry switch finished earlier; only the promotion may be left.
            if (LicenseClient.HasExactCompletedAuthorityTokenProvenance(QuarivioSettings.SnapshotCurrent(out _), source))
                return null;
            return client.TryPromoteOfficialMigrationActivation(deviceId, hwid, out string promoteError) ? null : promoteError;
        }

        UserRole role = user.Role;
        string? code = null;
        if (role == UserRole.Owner &&
            !OwnerMigrationEnrollmentDialog.TryCollect(splash, user.Username, out code))
        {
            return "The move to the official licensing authority needs the Owner's one-time enrollment code.";
        }
        var staged = await client.StageOfficialAuthorityActivationForMigrationAsync(
            canonical, deviceId, connectionId, source, role, progress, code);
        code = null;
        if (staged.Status == OfficialMigrationActivationStatus.Deferred) return null;
        if (!staged.IsFinalized) return staged.Reason ?? "The official activation could not be staged.";

        var binding = await client.ReadOfficialMigrationSelfBindingAsync(source, deviceId);
        if (!LicenseClient.HasExactOfficialMigrationRoleContinuity(binding, canonical, role))
            return "The official licensing authority did not confirm the same account and role.";

        int exitCode = RunElevated(MigrateRetiredLocalAuthorityArgument);
        if (exitCode != (int)RetiredLocalAuthorityMigrationExitCode.Success)
            return "The protected licensing registry could not be moved to the official authority (" +
                   (RetiredLocalAuthorityMigrationExitCode)exitCode + ").";

        return client.TryPromoteOfficialMigrationActivation(deviceId, hwid, out string error) ? null : error;
    }

    private static int RunElevated(string argument)
    {
        try
        {
            string? exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return (int)RetiredLocalAuthorityMigrationExitCode.ExecutionRejected;
            var startInfo = new ProcessStartInfo(exe, argument) { UseShellExecute = true, Verb = "runas" };
            using var process = Process.Start(startInfo);
            if (process == null) return (int)RetiredLocalAuthorityMigrationExitCode.ExecutionRejected;
            process.WaitForExit();
            return process.ExitCode;
        }
        catch
        {
            // Declined elevation lands here.
            return (int)RetiredLocalAuthorityMigrationExitCode.ExecutionRejected;
        }
    }

    // ------------------------------------------------------------------
    // Session end on revocation
    // ------------------------------------------------------------------

    private void OnLicenseRevoked(object? sender, LicenseRevokedEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (Interlocked.Exchange(ref _sessionEnding, 1) != 0) return;
            if (MainWindow is global::Quarivio.MainWindow window)
            {
                window.ExitForAccountTransition(true);
                return;
            }
            try { QuarivioEngine.Shutdown(); } catch { }
            RequestLockedRelaunch();
            Shutdown(0);
        }));
    }

    // ------------------------------------------------------------------
    // Single instance
    // ------------------------------------------------------------------

    private bool TryAcquireSingleInstance(TimeSpan wait)
    {
        try
        {
            _instanceMutex = new Mutex(false, InstanceMutexName);
            try { _ownsInstance = _instanceMutex.WaitOne(wait); }
            catch (AbandonedMutexException) { _ownsInstance = true; }
            return _ownsInstance;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tells the running instance to come to the front, and lets it take the foreground.
    /// </summary>
    private static void SignalRunningInstance()
    {
        try
        {
            if (!EventWaitHandle.TryOpenExisting(ActivateEventName, out EventWaitHandle? activate)) return;
            using (activate)
            {
                using var current = Process.GetCurrentProcess();
                foreach (var other in Process.GetProcessesByName(current.ProcessName))
                {
                    using (other)
                    {
                        if (other.Id != current.Id && other.SessionId == current.SessionId)
                            NativeMethods.AllowSetForegroundWindow(other.Id);
                    }
                }
                activate.Set();
            }
        }
        catch { }
    }

    private void StartActivationListener()
    {
        try
        {
            _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
            _activateWait = ThreadPool.RegisterWaitForSingleObject(_activateEvent,
                (_, _) => Dispatcher.BeginInvoke(new Action(BringToFront)), null, Timeout.Infinite, false);
        }
        catch { }
    }

    private void BringToFront()
    {
        if (MainWindow is global::Quarivio.MainWindow window)
        {
            window.RestoreAndActivate();
            return;
        }
        foreach (Window open in Windows)
        {
            if (!open.IsVisible) continue;
            IntPtr handle = new WindowInteropHelper(open).Handle;
            if (handle != IntPtr.Zero)
            {
                NativeMethods.ShowWindow(handle, NativeMethods.SW_RESTORE);
                NativeMethods.SetForegroundWindow(handle);
            }
            open.Activate();
            return;
        }
    }

    // ------------------------------------------------------------------
    // Command-line modes (elevated; installer and migration runs)
    // ------------------------------------------------------------------

    private static bool TryRunCommandLineMode(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length == 0) return false;
        switch (args[0])
        {
            case ProvisionOfficialConsumerArgument:
                exitCode = (int)RunOfficialConsumerProvisioning(args);
                return true;
            case MigrateRetiredLocalAuthorityArgument:
                exitCode = (int)RunRetiredLocalAuthorityMigration(args);
                return true;
            case OwnerProvisioningPreflightArgument:
                exitCode = (int)RunOwnerProvisioningPreflight(args);
                return true;
            default:
                return false;
        }
    }

    private static OfficialConsumerProvisioningExitCode RunOfficialConsumerProvisioning(string[] args)
    {
        string key = string.Empty;
        bool unattended = false;
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i] == LicenseKeyArgument && i + 1 < args.Length && key.Length == 0)
                key = args[++i];
            else if (args[i] == UnattendedArgument && !unattended)
                unattended = true;
            else
                return OfficialConsumerProvisioningExitCode.InvalidInput;
        }
        if ((unattended && key.Length == 0) ||
            (key.Length != 0 && !LicenseConfig.IsProvisionedLicenseKeyShapeValid(key)))
        {
            return OfficialConsumerProvisioningExitCode.InvalidInput;
        }
        if (!IsElevated()) return OfficialConsumerProvisioningExitCode.ExecutionRejected;

        try
        {
            var reader = new WindowsProvisioningRegistryReader();
            var status = OfficialConsumerProvisioning.Ensure(
                reader,
                () => LicenseConfig.ProbeAnyProvisioningValue(reader),
                new WindowsProvisioningRegistryMutationFactory(),
                key.Length == 0 ? null : key,
                unattended,
                Guid.NewGuid,
                LicenseClient.TryInvalidateAuthorityBoundActivationForAuthoritySwitch,
                out _);
            return AppRules.MapOfficialConsumerProvisioningExitCode(status);
        }
        catch
        {
            return OfficialConsumerProvisioningExitCode.CommitFailed;
        }
    }

    private static RetiredLocalAuthorityMigrationExitCode RunRetiredLocalAuthorityMigration(string[] args)
    {
        if (args.Length != 1 || !IsElevated()) return RetiredLocalAuthorityMigrationExitCode.ExecutionRejected;
        try
        {
            string deviceId;
            using (var identity = new FleetIdentity()) deviceId = identity.DeviceId;
            string hwid = new AdminAuthenticator().GetLocalHardwareIdentity()?.HardwareId ?? string.Empty;
            if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(hwid))
                return RetiredLocalAuthorityMigrationExitCode.ExecutionRejected;

            var status = OfficialConsumerProvisioning.MigrateRetiredLocalAuthority(
                new WindowsProvisioningRegistryReader(),
                new WindowsProvisioningRegistryMutationFactory(),
                Guid.NewGuid,
                key => new LicenseClient().PreflightOfficialAuthorityMigrationReadinessAsync(key, deviceId, hwid)
                    .GetAwaiter().GetResult(),
                out _);
            return AppRules.MapRetiredLocalAuthorityMigrationExitCode(status);
        }
        catch
        {
            return RetiredLocalAuthorityMigrationExitCode.CommitFailed;
        }
    }

    private static OwnerProvisioningPreflightExitCode RunOwnerProvisioningPreflight(string[] args)
    {
        if (args.Length != 1 || !IsElevated()) return OwnerProvisioningPreflightExitCode.ExecutionRejected;
        try
        {
            return AppRules.MapOwnerProvisioningPreflightExitCode(new UserCredentialStore().ProbeVaultState());
        }
        catch
        {
            return OwnerProvisioningPreflightExitCode.CorruptOrUntrusted;
        }
    }

    private static bool IsElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }
}
