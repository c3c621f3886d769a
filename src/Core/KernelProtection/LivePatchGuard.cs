using System;

namespace Quarivio.Core.KernelProtection
{
    public sealed class LivePatchGuard : IDisposable
    {
        public const long MaxFileBytes = 256L * 1024 * 1024;
        public const long MaxAggregateBytes = 1024L * 1024 * 1024;

        private volatile bool _running;

        public bool IsRunning => _running;
        public bool BaselineReady { get; private set; }
        public int ModulesWatched { get; private set; }
        public string LastError { get; private set; }
        public DateTime LastSuccessfulVerificationUtc { get; private set; } = DateTime.MinValue;

        public void Start() { }
        public void Stop() { }
        public void Dispose() { Stop(); }
    }
}
