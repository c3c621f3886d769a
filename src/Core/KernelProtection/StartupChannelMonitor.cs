using System;
using System.Collections.Generic;
using Quarivio.Core.Logging;

namespace Quarivio.Core.KernelProtection
{
    /// <summary>
    /// Status of one start-up channel as reported in a tamper event.
    /// </summary>
    public class StartupChannelStatus
    {
        public StartupChannel Channel { get; set; }
        public bool Active { get; set; }
        public string Detail { get; set; }
    }

    /// <summary>Event fired when one or more startup channels go missing or have been tampered with.</summary>
    public class StartupTamperEvent : EventArgs
    {
        public List<StartupChannelStatus> Status { get; set; }
        /// <summary>
        /// Counts summarising the Status list: channels found missing and channels repaired.
        /// </summary>
        public int MissingChannels { get; set; }
        public int RepairedChannels { get; set; }
        public DateTime At { get; set; }
    }
}
