namespace Quarivio.Core.Analysis;

internal enum ApiCategory
{
    FileSystem,
    Registry,
    Network,
    Process,
    Memory,
    Other,
}

public enum DetectionSensitivity
{
    Conservative,
    Balanced,
    Aggressive,
}

public enum ObfuscationLevel
{
    None,
    Light,
    Moderate,
    Heavy,
}

public enum PackerType
{
    None,
    UPX,
    Themida,
    VMProtect,
    ASPack,
    PECompact,
    MPRESS,
    Enigma,
    Armadillo,
    ExeCryptor,
    PELock,
    Obsidium,
    Unknown,
}

/// <summary>
/// Shares the name ResponseAction with Quarivio.Core.ResponseAction, so files that import both
/// namespaces must qualify it.
/// </summary>
public enum ResponseAction
{
    Monitor,
    Alert,
    Block_Pending_Review,
    Quarantine,
    Delete,
    Kill_Process,
}

public enum ThreatVerdict
{
    Clean,
    Suspicious,
    Likely_Malicious,
    Confirmed_Malicious,
}
