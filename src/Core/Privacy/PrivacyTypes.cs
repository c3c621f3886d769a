/*
 * Enumerations for privacy features: browsers, data sensitivity, DLP actions, leak channels and
 * tracker categories.
 */
namespace Quarivio.Core.Privacy;

public enum BrowserType
{
    Chrome,
    Firefox,
    Edge,
    Opera,
    Brave,
}

/// <summary>
/// Values rise from Low (0) to Critical (3), so comparing values orders sensitivity.
/// </summary>
public enum DataSensitivity
{
    Low,
    Medium,
    High,
    Critical,
}

public enum DlpAction
{
    Alert,
    Block,
    LogOnly,
}

public enum LeakChannel
{
    Network,
    FileSystem,
    Clipboard,
    PrintScreen,
    RemovableMedia,
    Email,
    CloudSync,
}

public enum TrackerCategory
{
    Analytics,
    Advertising,
    Social,
    Fingerprinting,
    ContentDelivery,
    CustomerInteraction,
    EmailTracking,
    CryptocurrencyMining,
}

