/*
 * Event data for one traffic update: bytes sent and received, and upload and download speeds.
 */
using System;

namespace Quarivio.Models
{
    public class NetworkTrafficEventArgs : EventArgs
    {
        #region Properties

        public long BytesSent { get; set; }
        public long BytesReceived { get; set; }
        public double UploadSpeed { get; set; }
        public double DownloadSpeed { get; set; }

        #endregion
    }
}
