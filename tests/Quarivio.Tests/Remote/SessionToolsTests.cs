/*
 * Tests two pieces of remote session tooling. The first is RemoteInputSendQueue: its ordering
 * under uneven send timing, its overflow at capacity, and how Clear lets a pending flush finish.
 * The second is the static ChatService encode/decode and append path. The input queue calls the
 * supplied send delegate for each event and the overflow callback when an enqueue finds it full.
 * The chat test subscribes to a static event and must unsubscribe afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Remote;
using Xunit;

namespace Quarivio.Tests.Remote
{
    public class SessionToolsTests
    {
        [Fact]
        public async Task InputEventsAreSentInTheOrderTheyWereQueued()
        {
            var sent = new List<int>();
            var rnd = new Random(5);
            // About one send in four awaits a delay, so sends run unevenly while events are still
            // being queued, and order must still hold. The capacity of 512 exceeds the 300 events,
            // so the overflow callback throws only if it is reached unexpectedly.
            using var queue = new RemoteInputSendQueue(async (ev, ct) =>
            {
                if (rnd.Next(4) == 0) await Task.Delay(1);
                // WheelDelta carries the enqueue index. The lock is there because the delegate may
                // resume on a pool thread after its delay.
                lock (sent) sent.Add(ev.WheelDelta);
                return true;
            }, 512, () => throw new Xunit.Sdk.XunitException("unexpected overflow"));

            for (int i = 0; i < 300; i++)
                Assert.True(queue.TryEnqueue(new RemoteInputEvent { Kind = RemoteInputKind.MouseWheel, WheelDelta = i }));
            // The 10 second bound turns a hung flush into a test failure.
            await queue.FlushAsync().WaitAsync(TimeSpan.FromSeconds(10));

            Assert.Equal(Enumerable.Range(0, 300), sent);
        }

        [Fact]
        public async Task FullQueueCallsOverflowAndClearLetsFlushFinish()
        {
            var gate = new TaskCompletionSource<bool>();
            int overflows = 0, sends = 0;
            // Every send blocks on gate, so the first event stays in flight. The test treats it as
            // no longer holding one of the three queue slots.
            using var queue = new RemoteInputSendQueue(async (ev, ct) =>
            {
                Interlocked.Increment(ref sends);
                return await gate.Task;
            }, 3, () => Interlocked.Increment(ref overflows));

            Assert.True(queue.TryEnqueue(new RemoteInputEvent { Kind = RemoteInputKind.MouseDown }));
            SpinWait.SpinUntil(() => Volatile.Read(ref sends) == 1, 5000); // first event now in flight
            int accepted = 0;
            while (queue.TryEnqueue(new RemoteInputEvent { Kind = RemoteInputKind.MouseMove }) && accepted < 10) accepted++;
            Assert.Equal(3, accepted);
            Assert.Equal(1, overflows);

            // Flush cannot finish yet: the first send is waiting on gate and three events are
            // still queued.
            Task flush = queue.FlushAsync();
            Assert.False(flush.IsCompleted);
            // Clear drops the three queued moves before the gate opens. The send count therefore
            // stays at 1 and the flush can complete.
            queue.Clear();
            gate.SetResult(true);
            await flush.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(1, Volatile.Read(ref sends));
            // ReleaseAll counts as a release event and MouseDown does not.
            Assert.True(RemoteInputSendQueue.IsRelease(new RemoteInputEvent { Kind = RemoteInputKind.ReleaseAll }));
            Assert.False(RemoteInputSendQueue.IsRelease(new RemoteInputEvent { Kind = RemoteInputKind.MouseDown }));
        }

        [Fact]
        public void ChatMessagesDecodeAndAppendInOrder()
        {
            var lines = new[] { "first", "zweite Zeile ü", "third" };
            var seen = new List<ChatMessage>();
            EventHandler<ChatMessage> h = (s, m) => seen.Add(m);
            // MessageAdded is static, so the handler is removed in finally so that it cannot
            // outlive this test.
            ChatService.MessageAdded += h;
            try
            {
                foreach (var text in lines)
                {
                    // Each line goes through Encode, TryDecode and AppendLocal in turn. The line
                    // with a non-ASCII letter checks that text survives the encoding.
                    Assert.True(ChatService.TryDecode(ChatService.Encode("admin", text), out string from, out string decoded));
                    ChatService.AppendLocal(from, decoded);
                }
            }
            finally { ChatService.MessageAdded -= h; }

            // Filtering on the admin label ignores any other messages raised through the shared
            // static event.
            var mine = seen.Where(m => m.FromLabel == "admin").Select(m => m.Text).ToArray();
            Assert.Equal(lines, mine);

            byte[] wire = ChatService.Encode("admin", "hi");
            // Cut short by one byte, the wire form no longer decodes.
            Assert.False(ChatService.TryDecode(wire.Take(wire.Length - 1).ToArray(), out _, out _));
            // The text is all ASCII, so MaxTextBytes + 1 characters is one byte over the limit and
            // Encode throws.
            Assert.Throws<ArgumentException>(() => ChatService.Encode("admin", new string('x', ChatService.MaxTextBytes + 1)));
        }
    }
}
