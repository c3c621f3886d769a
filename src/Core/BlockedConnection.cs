/*
 * Record of one blocked connection: local time, process, remote IP and port, rule, reason.
 */
using System;

namespace Quarivio.Core
{
    public class BlockedConnection
    {
        public DateTime TimeLocal;
        public string ProcessName;
        public string RemoteIp;
        public int RemotePort;
        public string RuleName;
        public string Reason;
    }
}
