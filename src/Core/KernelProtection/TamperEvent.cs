/*
 * EventArgs payload describing one detected change to a watched item: what, where, why, when, and
 * whether it was restored.
 */
using System;
using System.IO;

namespace Quarivio.Core.KernelProtection
{
    public class TamperEvent : EventArgs
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Reason { get; set; }
        public DateTime At { get; set; }
        public bool Restored { get; set; }
    }
}
