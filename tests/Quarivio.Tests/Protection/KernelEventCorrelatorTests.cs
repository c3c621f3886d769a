/*
 * Checks that KernelEventCorrelator, attached to a KernelEventBus, names a multi-event pattern
 * only when all of its steps appear inside the given time window. Events are published straight
 * onto the bus with one property each, and DetectPatterns looks back over the window it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quarivio.Core.KernelProtection;
using Xunit;

namespace Quarivio.Tests.Protection
{
    public class KernelEventCorrelatorTests
    {
        /// <summary>
        /// The timestamp defaults to now, so every event falls inside a one-minute window unless it
        /// is changed afterwards.
        /// </summary>
        private static KernelEvent Event(KernelEventSource source, string type, string key = null, object value = null)
        {
            var e = new KernelEvent { Source = source, EventType = type, Timestamp = DateTime.UtcNow };
            if (key != null) e.Properties[key] = value;
            return e;
        }

        private static void PublishWrites(KernelEventBus bus, int count)
        {
            for (int i = 0; i < count; i++)
                bus.Publish(Event(KernelEventSource.FileFilter, "FileWrite", "FilePath", @"C:\Users\u\Documents\doc" + i + ".docx"));
        }

        [Fact]
        public void RansomwarePatternNeedsMassWritesPlusANoteAndNotWritesAlone()
        {
            var bus = new KernelEventBus();
            var correlator = new KernelEventCorrelator(bus);
            // Forty document writes alone must not be reported as ransomware; only the added
            // ransom note completes the pattern.
            PublishWrites(bus, 40);
            Assert.DoesNotContain(correlator.DetectPatterns(TimeSpan.FromMinutes(1)), p => p.Name == "Ransomware");

            bus.Publish(Event(KernelEventSource.FileFilter, "FileCreate", "FilePath", @"C:\Users\u\Documents\HOW_TO_DECRYPT.txt"));
            CorrelatedPattern ransomware = correlator.DetectPatterns(TimeSpan.FromMinutes(1)).Single(p => p.Name == "Ransomware");
            // The confidence is compared to three decimal places.
            Assert.Equal(0.7, ransomware.Confidence, 3);
            Assert.True(ransomware.FirstSeen <= ransomware.LastSeen);
        }

        [Fact]
        public void InjectionChainAcrossEventsIsNamedAndOldEventsFallOutsideTheWindow()
        {
            var bus = new KernelEventBus();
            var correlator = new KernelEventCorrelator(bus);
            bus.Publish(Event(KernelEventSource.ProcessCallback, "ProcessCreate", "Image", "notepad.exe"));
            bus.Publish(Event(KernelEventSource.Etw, "ApiCall", "Api", "VirtualAllocEx"));
            bus.Publish(Event(KernelEventSource.Etw, "ApiCall", "Api", "WriteProcessMemory"));
            // Process creation, allocation and a memory write do not yet make an injection. The
            // remote thread call completes the chain, and all four events are attached to the
            // pattern.
            Assert.Empty(correlator.DetectPatterns(TimeSpan.FromMinutes(1)));

            bus.Publish(Event(KernelEventSource.Etw, "ApiCall", "Api", "CreateRemoteThread"));
            CorrelatedPattern injection = correlator.DetectPatterns(TimeSpan.FromMinutes(1)).Single();
            Assert.Equal("Code Injection", injection.Name);
            Assert.Equal(4, injection.Events.Count);

            var stale = new KernelEventBus();
            // The same events, re-dated ten minutes back and published to a fresh bus, must yield
            // no pattern within a one-minute window.
            foreach (var e in bus.Query(_ => true, 100)) { e.Timestamp = DateTime.UtcNow.AddMinutes(-10); stale.Publish(e); }
            Assert.Empty(new KernelEventCorrelator(stale).DetectPatterns(TimeSpan.FromMinutes(1)));
        }
    }
}
