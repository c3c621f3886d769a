namespace Quarivio.Core
{
    public enum AllowMatchType
    {
        Hash,
        FilePath,
        Publisher,
        Certificate,
        NamedProcess
    }

    public enum AppRuleAction
    {
        Allow,
        Block
    }

    public enum AppRuleScope
    {
        All,
        Home,
        Public,
        Domain
    }

    /// <summary>
    /// Backed by byte, so adding or reordering members changes any stored numeric values.
    /// </summary>
    public enum AutoScanFrequency : byte
    {
        Hourly,
        Every6Hours,
        Daily,
        Weekly
    }

    /// <summary>
    /// Byte-backed; member order sets the persisted values, with Quick as 0.
    /// </summary>
    public enum AutoScanType : byte
    {
        Quick,
        Full,
        Deep
    }

    /// <summary>
    /// State reported when probing the local credential store.
    /// </summary>
    internal enum CredentialVaultProbeState : byte
    {
        /// <summary>No account has been configured yet.</summary>
        Empty,
        /// <summary>An account already exists for local sign-in.</summary>
        HasAccounts,
        /// <summary>Invalid or incomplete protected credential state requires recovery.</summary>
        RecoveryRequired,
        /// <summary>Protected state is corrupt or untrusted; this is not the same as being unconfigured.</summary>
        CorruptOrUntrusted,
        /// <summary>Legacy protected state requires secure re-enrollment.</summary>
        LegacySecureReenrollmentRequired
    }

    /// <summary>
    /// None is 0, so a default value means no critical reason.
    /// </summary>
    public enum CriticalReason
    {
        None,
        RansomwareFamily,
        WiperFamily,
        BootChainImpact,
        KernelDriverDrop,
        SystemFileReplacement,
        CredentialTheft,
        PrivilegeEscalation,
        DataExfiltration,
        PersistenceMechanism,
        RemoteAccessImplant
    }

    // Binding outcome for the device that runs this host process.
    internal enum CurrentDeviceBindingStatus
    {
        Unbound,
        Bound,
        RecoveryRequired,
        PendingSetupResume
    }

    /// <summary>
    /// Members are listed in stage order; reordering them changes their numeric values.
    /// </summary>
    public enum DeepScanStage
    {
        Signature,
        PeAnalysis,
        Heuristic,
        Yara,
        Bayesian,
        MultiEngineConsensus,
        MemoryAnalysis
    }
}
