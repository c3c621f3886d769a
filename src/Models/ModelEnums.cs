namespace Quarivio.Models
{
    /// <summary>What kind of machine a LAN device looks like; Unknown until it is classified.</summary>
    public enum DeviceClass
    {
        Unknown,
        Desktop,
        Server,
        Phone,
        Network,
        IoT
    }

    /// <summary>
    /// Where a quarantined item stands in a restore: None while it is only isolated, then the two
    /// steps of a durable restore transaction, in order.
    /// </summary>
    public enum QuarantineRestoreState
    {
        None,
        Prepared,
        PlaintextPublished
    }

    /// <summary>The scans the Scan page offers.</summary>
    public enum ScanType
    {
        Quick,
        Normal,
        Full,
        Custom
    }
}
