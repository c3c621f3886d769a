using System;

namespace Quarivio.Core.Behavioral
{
    public sealed class HidInjectionDetector : IDisposable
    {
        private volatile bool _running;

        public bool IsRunning => _running;
        public string LastRuntimeError { get; private set; }

        public void Start() { }
        public void Stop() { }
        public void Dispose() { Stop(); }
    }
}
