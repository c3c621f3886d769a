/*
 * Event data reporting a revival's reason, time and running revival count.
 */
using System;

namespace Quarivio.Core.KernelProtection
{
    public class WatchdogRevivalEvent : EventArgs
    {
        public string Reason { get; set; }

        public DateTime At { get; set; }

        public int ReviveCount { get; set; }
    }
}
