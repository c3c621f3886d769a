/*
 * Runs a RansomwareHoneypot over a fresh temporary folder and checks two things. Ordinary file
 * writes there raise nothing. Overwriting several decoys raises the burst event and counts the
 * tampering. The event handlers only record what they see, with an interlocked counter and a wait
 * handle, and the test thread waits on those with time limits.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core;
using Xunit;

namespace Quarivio.Tests.Protection
{
    public class RansomwareHoneypotTests
    {
        [Fact]
        public async Task DecoyTamperBurstRaisesAndOrdinaryWritesDoNot()
        {
            string root = Path.Combine(Path.GetTempPath(), "qv-honeypot-" + Guid.NewGuid().ToString("N"));
            // Decoys are not restored automatically, so the overwritten decoys stay as written for
            // the rest of the test.
            using var honeypot = new RansomwareHoneypot(root, false) { AutoRestoreDecoys = false };
            int tampers = 0;
            using var burst = new ManualResetEventSlim(false);
            honeypot.TamperDetected += (s, e) => Interlocked.Increment(ref tampers);
            honeypot.RansomwareBurstDetected += (s, e) => burst.Set();
            try
            {
                await honeypot.StartAsync();
                Assert.True(honeypot.RuntimeReady, honeypot.LastRuntimeError);

                for (int i = 0; i < 5; i++)
                    File.WriteAllText(Path.Combine(root, "notes" + i + ".txt"), "ordinary " + i);
                // One second of quiet after ordinary writes in the same folder must bring neither
                // a burst nor a tamper event.
                Assert.False(burst.Wait(TimeSpan.FromSeconds(1)));
                Assert.Equal(0, Volatile.Read(ref tampers));

                // Overwriting three decoys forms the burst. The 10 second wait allows for delayed
                // delivery of the file events.
                foreach (string decoy in honeypot.GetDecoyPaths().Take(3))
                    File.WriteAllText(decoy, "encrypted");
                Assert.True(burst.Wait(TimeSpan.FromSeconds(10)));
                Assert.True(honeypot.TotalTampered >= 3);
            }
            finally
            {
                // Stop comes before the folder is deleted. Any error from the delete is ignored so
                // that cleanup cannot fail the test.
                honeypot.Stop();
                try { Directory.Delete(root, true); } catch { }
            }
        }
    }
}
