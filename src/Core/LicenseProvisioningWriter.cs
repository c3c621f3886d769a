/*
 * Writes provisioning settings into the local-machine registry, keeping secrets in a separate
 * subkey whose access list is stricter than the one on the main settings key. The factory hands
 * out two independent objects: a lease backed by a machine-wide named mutex, and a mutation that
 * holds both keys open in the native registry view. Nothing here makes a caller take the lease
 * before using a mutation, so callers do that themselves to keep writers from overlapping. Each
 * mutation can replace the key access lists, set, delete and flush values, and remove matching
 * values left in the 32-bit view. All of these throw once the mutation is disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;

namespace Quarivio.Core;

/// <summary>
/// Holds settings only. None of these properties is read or written elsewhere in this file.
/// </summary>
internal sealed class LicenseProvisioningWritePlan
{
    internal string LicenseAuthorityUrl { get; set; }
    internal string FleetServiceUrl { get; set; }
    internal string DeploymentEnvironment { get; set; }
    internal string? FleetSecret { get; set; }
    internal string? LicenseKey { get; set; }
    internal bool UnattendedActivation { get; set; }
    internal string Generation { get; set; }

    public LicenseProvisioningWritePlan()
    {
    }
}

/// <summary>
/// Holds one acquired ownership of the named mutex until it is disposed.
/// </summary>
internal sealed class ProtectedProvisioningWriteLease : IDisposable
{
    internal const string MutexName = "Global\\Quarivio-ProtectedProvisioning-{6D19C4A4-9278-4BB3-AF7D-7B4DCC5DC9D0}";
    private static readonly TimeSpan AcquisitionTimeout = TimeSpan.FromSeconds(30);
    private Mutex? _mutex;
    /// <summary>
    /// Set to true by the only constructor and cleared on the first dispose, so the mutex is
    /// released at most once.
    /// </summary>
    private bool _ownsMutex;

    private ProtectedProvisioningWriteLease(Mutex mutex)
    {
        _mutex = mutex;
        _ownsMutex = true;
    }

    /// <summary>
    /// Returns only after the calling thread owns the mutex, and throws TimeoutException if it
    /// waits longer than 30 seconds.
    /// </summary>
    internal static IDisposable Acquire()
    {
        Mutex? mutex = null;
        var entered = false;
        try
        {
            var system = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.LocalSystemSid,
                null);
            var administrators = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid,
                null);
            var security = new System.Security.AccessControl.MutexSecurity();
            // Protecting the list and discarding inherited entries leaves only the two allow rules
            // below, for LocalSystem and Administrators.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(
                system,
                System.Security.AccessControl.MutexRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
            security.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(
                administrators,
                System.Security.AccessControl.MutexRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));

            // The mutex is created or opened without initial ownership, so the WaitOne below is
            // what actually acquires it.
            mutex = MutexAcl.Create(false, MutexName, out _, security);
            try
            {
                entered = mutex.WaitOne(AcquisitionTimeout);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex still passes ownership to this waiter, so the lease goes
                // ahead even though the previous holder ended without releasing it.
                entered = true;
            }

            if (!entered)
            {
                throw new TimeoutException(
                    "Timed out waiting for the protected provisioning writer.");
            }
            return new ProtectedProvisioningWriteLease(mutex);
        }
        catch
        {
            // The mutex is released only if the wait succeeded, because ReleaseMutex on a mutex
            // this thread does not own throws. Cleanup errors are swallowed so the original
            // exception is the one rethrown.
            if (entered)
            {
                try { mutex?.ReleaseMutex(); } catch { }
            }
            try { mutex?.Dispose(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Safe to call more than once, because _mutex is cleared first. A Mutex must be released on
    /// the thread that acquired it, and any failure to do so is swallowed here.
    /// </summary>
    public void Dispose()
    {
        var mutex = _mutex;
        _mutex = null;
        if (mutex == null)
        {
            return;
        }
        if (_ownsMutex)
        {
            _ownsMutex = false;
            try { mutex.ReleaseMutex(); } catch { }
        }
        try { mutex.Dispose(); } catch { }
    }
}

/// <summary>
/// Each call creates a new object, and the caller owns it and must dispose it.
/// </summary>
internal sealed class WindowsProvisioningRegistryMutationFactory :
    IProvisioningRegistryMutationFactory
{
    public IDisposable AcquireExclusiveWriteLease() =>
        ProtectedProvisioningWriteLease.Acquire();

    public IProvisioningRegistryMutation Open() =>
        new WindowsProvisioningRegistryMutation();
}

internal sealed class WindowsProvisioningRegistryMutation : IProvisioningRegistryMutation, IDisposable
{
    private static readonly string[] ShadowConfigValueNames =
    [
        "LicenseAuthorityUrl",
        "FleetServiceUrl",
        "LicenseServerUrl",
        "DeploymentEnvironment",
        "UnattendedActivation",
        "FleetSecret",
        "LicenseKey",
        "ProvisioningGeneration",
        "ProvisioningComplete",
        "AuthorityMigrationKind",
        "AuthorityMigrationSourceGeneration",
        "AuthorityMigrationTargetGeneration"
    ];

    private static readonly string[] ShadowSecretValueNames =
    [
        "FleetSecret",
        "LicenseKey",
        "ProvisioningGeneration"
    ];

    private readonly RegistryKey _baseKey;
    private readonly RegistryKey _configKey;
    private readonly RegistryKey _secretsKey;
    private bool _disposed;

    /// <summary>
    /// On a 64-bit system it opens the 64-bit view, so a 32-bit process writes the native keys
    /// rather than the redirected ones. CreateSubKey opens a key that already exists or creates a
    /// missing one.
    /// </summary>
    internal WindowsProvisioningRegistryMutation()
    {
        RegistryKey? baseKey = null;
        RegistryKey? configKey = null;
        RegistryKey? secretsKey = null;
        try
        {
            var view = Environment.Is64BitOperatingSystem
                ? RegistryView.Registry64
                : RegistryView.Registry32;
            baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            configKey = baseKey.CreateSubKey(
                @"SOFTWARE\SymeLix\Quarivio",
                RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (configKey == null)
            {
                throw new InvalidOperationException(
                    "Could not create the provisioning key.");
            }
            secretsKey = baseKey.CreateSubKey(
                @"SOFTWARE\SymeLix\Quarivio\Secrets",
                RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (secretsKey == null)
            {
                throw new InvalidOperationException(
                    "Could not create the provisioning secrets key.");
            }
            _baseKey = baseKey;
            _configKey = configKey;
            _secretsKey = secretsKey;
        }
        catch
        {
            // On failure, whichever keys were opened are disposed in reverse order before the
            // exception is rethrown.
            try { secretsKey?.Dispose(); } catch { }
            try { configKey?.Dispose(); } catch { }
            try { baseKey?.Dispose(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Replaces the key's whole access list. Users keep read access here, unlike on the secrets
    /// key.
    /// </summary>
    public void ProtectConfigKey()
    {
        ThrowIfDisposed();
        _configKey.SetAccessControl(ProtectedProvisioningAcl.Create(allowUsersRead: true));
    }

    public void ProtectSecretsKey()
    {
        ThrowIfDisposed();
        _secretsKey.SetAccessControl(ProtectedProvisioningAcl.Create(allowUsersRead: false));
    }

    public void SetConfigValue(string name, object value, RegistryValueKind kind)
    {
        ThrowIfDisposed();
        _configKey.SetValue(name, value, kind);
    }

    public void SetSecretValue(string name, object value, RegistryValueKind kind)
    {
        ThrowIfDisposed();
        _secretsKey.SetValue(name, value, kind);
    }

    /// <summary>
    /// A value that is already absent is not an error, so repeated deletes are harmless.
    /// </summary>
    public void DeleteConfigValue(string name)
    {
        ThrowIfDisposed();
        _configKey.DeleteValue(name, throwOnMissingValue: false);
    }

    public void DeleteSecretValue(string name)
    {
        ThrowIfDisposed();
        _secretsKey.DeleteValue(name, throwOnMissingValue: false);
    }

    /// <summary>
    /// Deletes the two secret names from the main key, which Users can read once it is protected.
    /// </summary>
    public void DeleteLegacyRootSecretValues()
    {
        ThrowIfDisposed();
        _configKey.DeleteValue("FleetSecret", throwOnMissingValue: false);
        _configKey.DeleteValue("LicenseKey", throwOnMissingValue: false);
    }

    /// <summary>
    /// Only a 64-bit system has a separate 32-bit view, so a 32-bit system has nothing to clean up
    /// and returns here.
    /// </summary>
    public void RemoveShadowProvisioningValues()
    {
        ThrowIfDisposed();
        if (!Environment.Is64BitOperatingSystem)
        {
            return;
        }
        using var wow6432 = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry32);
        // The config list includes names that this class never writes, so older or migration
        // values are removed as well.
        DeleteValues(
            wow6432,
            @"SOFTWARE\SymeLix\Quarivio",
            ShadowConfigValueNames);
        DeleteValues(
            wow6432,
            @"SOFTWARE\SymeLix\Quarivio\Secrets",
            ShadowSecretValueNames);
    }

    /// <summary>
    /// Flush asks the registry to write this key's changes to disk now rather than at some later
    /// point.
    /// </summary>
    public void FlushConfigKey()
    {
        ThrowIfDisposed();
        _configKey.Flush();
    }

    public void FlushSecretsKey()
    {
        ThrowIfDisposed();
        _secretsKey.Flush();
    }

    /// <summary>
    /// Opens the key for writing and returns quietly if it does not exist. Each absent value is
    /// skipped, and the key is flushed once after all deletes.
    /// </summary>
    private static void DeleteValues(
        RegistryKey baseKey,
        string path,
        IEnumerable<string> names)
    {
        using var key = baseKey.OpenSubKey(path, writable: true);
        if (key == null)
        {
            return;
        }
        foreach (var name in names)
        {
            key.DeleteValue(name, throwOnMissingValue: false);
        }
        key.Flush();
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName!);
        }
    }

    /// <summary>
    /// Disposes the keys in the reverse order of opening and swallows errors, so a second call, or
    /// one failing key, does not throw.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        try { _secretsKey.Dispose(); } catch { }
        try { _configKey.Dispose(); } catch { }
        try { _baseKey.Dispose(); } catch { }
    }
}

internal static class ProtectedProvisioningAcl
{
    /// <summary>
    /// These are the well-known SIDs for LocalSystem, the built-in Administrators group and the
    /// built-in Users group.
    /// </summary>
    private static readonly System.Security.Principal.SecurityIdentifier SystemSid =
        new("S-1-5-18");
    private static readonly System.Security.Principal.SecurityIdentifier AdministratorsSid =
        new("S-1-5-32-544");
    private static readonly System.Security.Principal.SecurityIdentifier UsersSid =
        new("S-1-5-32-545");

    /// <summary>
    /// Makes LocalSystem the owner and blocks inheritance, so the key ends up with only the rules
    /// added here. With allowUsersRead false, only LocalSystem and Administrators keep any access.
    /// </summary>
    internal static System.Security.AccessControl.RegistrySecurity Create(bool allowUsersRead)
    {
        var security = new System.Security.AccessControl.RegistrySecurity();
        security.SetOwner(SystemSid);
        security.SetAccessRuleProtection(true, false);
        AddRule(security, SystemSid, System.Security.AccessControl.RegistryRights.FullControl);
        AddRule(security, AdministratorsSid, System.Security.AccessControl.RegistryRights.FullControl);
        if (allowUsersRead)
        {
            // ExecuteKey is the read right set: querying values, enumerating subkeys and reading
            // permissions.
            AddRule(security, UsersSid, System.Security.AccessControl.RegistryRights.ExecuteKey);
        }
        return security;
    }

    private static void AddRule(
        System.Security.AccessControl.RegistrySecurity security,
        System.Security.Principal.SecurityIdentifier sid,
        System.Security.AccessControl.RegistryRights rights)
    {
        // With no inheritance flags, each rule covers only the key it is applied to and none of
        // its subkeys.
        security.AddAccessRule(new System.Security.AccessControl.RegistryAccessRule(
            sid,
            rights,
            System.Security.AccessControl.InheritanceFlags.None,
            System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow));
    }
}
