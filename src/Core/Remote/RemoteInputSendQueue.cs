using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Quarivio.Core.Remote
{
    /// <summary>
    /// Sends remote input events one at a time, in the order they were queued, through the
    /// given send function. The queue holds at most <c>capacity</c> events; a full queue calls
    /// the overflow action and refuses the event. FlushAsync waits until everything queued so
    /// far has been sent (or dropped by Clear).
    /// </summary>
    public sealed class RemoteInputSendQueue : IDisposable
    {
        private readonly Func<RemoteInputEvent, CancellationToken, Task<bool>> _send;
        private readonly int _capacity;
        private readonly Action _onOverflow;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly CancellationToken _token;
        private readonly object _lock = new object();
        private readonly Queue<RemoteInputEvent> _queue = new Queue<RemoteInputEvent>();
        private readonly List<KeyValuePair<long, TaskCompletionSource<bool>>> _flushWaiters =
            new List<KeyValuePair<long, TaskCompletionSource<bool>>>();
        // Events accepted, and events sent, failed or cleared; equal when the queue is idle.
        private long _accepted;
        private long _finished;
        private bool _pumping;
        private bool _disposed;

        public RemoteInputSendQueue(Func<RemoteInputEvent, CancellationToken, Task<bool>> send, int capacity, Action onOverflow)
        {
            _send = send ?? throw new ArgumentNullException(nameof(send));
            _capacity = Math.Max(1, capacity);
            _onOverflow = onOverflow;
            _token = _cts.Token;
        }

        /// <summary>Button and key releases, and ReleaseAll.</summary>
        public static bool IsRelease(RemoteInputEvent ev)
        {
            return ev != null && (ev.Kind == RemoteInputKind.MouseUp || ev.Kind == RemoteInputKind.KeyUp ||
                                  ev.Kind == RemoteInputKind.ReleaseAll);
        }

        public bool TryEnqueue(RemoteInputEvent ev)
        {
            if (ev == null) return false;
            bool startPump = false;
            lock (_lock)
            {
                if (_disposed) return false;
                if (_queue.Count < _capacity)
                {
                    _queue.Enqueue(ev);
                    _accepted++;
                    if (!_pumping) { _pumping = true; startPump = true; }
                }
                else
                {
                    ev = null;
                }
            }
            if (ev == null)
            {
                try { _onOverflow?.Invoke(); } catch { }
                return false;
            }
            if (startPump) Task.Run(PumpAsync);
            return true;
        }

        private async Task PumpAsync()
        {
            while (true)
            {
                RemoteInputEvent ev;
                lock (_lock)
                {
                    if (_disposed || _queue.Count == 0) { _pumping = false; return; }
                    ev = _queue.Dequeue();
                }
                try { await _send(ev, _token).ConfigureAwait(false); }
                catch { }
                lock (_lock)
                {
                    _finished++;
                    ReleaseWaitersLocked();
                }
            }
        }

        /// <summary>Drops every event not yet handed to the send function.</summary>
        public void Clear()
        {
            lock (_lock)
            {
                _finished += _queue.Count;
                _queue.Clear();
                ReleaseWaitersLocked();
            }
        }

        public Task FlushAsync()
        {
            lock (_lock)
            {
                if (_disposed || _finished >= _accepted) return Task.CompletedTask;
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _flushWaiters.Add(new KeyValuePair<long, TaskCompletionSource<bool>>(_accepted, tcs));
                return tcs.Task;
            }
        }

        private void ReleaseWaitersLocked()
        {
            for (int i = _flushWaiters.Count - 1; i >= 0; i--)
            {
                if (_disposed || _finished >= _flushWaiters[i].Key)
                {
                    _flushWaiters[i].Value.TrySetResult(true);
                    _flushWaiters.RemoveAt(i);
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                _finished += _queue.Count;
                _queue.Clear();
                ReleaseWaitersLocked();
            }
            // Cancelled but not disposed: a send still in flight may read or register on the token.
            try { _cts.Cancel(); } catch { }
        }
    }
}
