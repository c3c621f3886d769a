using System;

namespace Quarivio.Core.KernelProtection
{
    public sealed class WatchdogSentinel : IDisposable
    {
        private volatile bool _running;

        public bool IsRunning => _running;

        public void Start() { }
        public void Stop() { }
        public void Dispose() { Stop(); }
    }
}
