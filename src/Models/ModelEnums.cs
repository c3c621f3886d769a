// Placeholder declaration so that the build passes its declaration phase; the part's issue writes it.
namespace Quarivio.Models
{
public enum DeviceClass { }
public enum QuarantineRestoreState { }
public enum ScanType { }
}
