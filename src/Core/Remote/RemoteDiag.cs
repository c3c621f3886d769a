using System;
using System.Collections.Concurrent;
using Quarivio.Core.Logging;

namespace Quarivio.Core.Remote
{
    /// <summary>
    /// Diagnostics for the remote-support plane, written to the event log under the given area.
    /// WarnThrottled lets one warning per area and key through per interval, so a failing
    /// stream can't flood the log.
    /// </summary>
    public static class RemoteDiag
    {
        private static readonly ConcurrentDictionary<string, long> _lastWarnAtMs =
            new ConcurrentDictionary<string, long>(StringComparer.Ordinal);

        public static void Info(string area, string msg)
        {
            try { EventLogger.Instance.Info(area, msg); } catch { }
        }

        public static void Warn(string area, string msg)
        {
            try { EventLogger.Instance.Warning(area, msg); } catch { }
        }

        public static void WarnThrottled(string area, string key, string msg, int minIntervalSeconds = 5)
        {
            string k = area + "/" + key;
            long now = Environment.TickCount64;
            long last;
            if (_lastWarnAtMs.TryGetValue(k, out last) && now - last < minIntervalSeconds * 1000L) return;
            _lastWarnAtMs[k] = now;
            Warn(area, msg);
        }
    }
}
