// Placeholder declaration so that the build passes its declaration phase; the part's issue writes it.
namespace Quarivio.Core.Security
{
internal static class __Ns1 { }
}
namespace Quarivio.Core.Settings { internal static class __Ns2 { } }
namespace Quarivio.Core.Sessions { internal static class __Ns3 { } }
namespace Quarivio.Core.Mitigation { internal static class __Ns4 { } }
namespace Quarivio.Core.Scanning { internal static class __Ns5 { } }
namespace Quarivio.Core.LiveEvidence { internal static class __Ns6 { } }
namespace Quarivio.UI.Remote { internal static class __Ns7 { }
}
