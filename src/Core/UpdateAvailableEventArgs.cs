/*
 * Event data describing an available update: its version, SHA-256 string, size in bytes, release
 * notes and whether it is mandatory.
 */
using System;

namespace Quarivio.Core
{
    public class UpdateAvailableEventArgs : EventArgs
    {
        public string Version     { get; set; }
        public string Sha256      { get; set; }
        public long   SizeBytes   { get; set; }
        public string Notes       { get; set; }
        public bool   Mandatory   { get; set; }
    }

}
