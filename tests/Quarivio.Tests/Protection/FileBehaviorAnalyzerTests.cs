/*
 * Starts a FileBehaviorAnalyzer on a fresh temporary folder, writes DECRYPT.txt into it and waits
 * up to 10 seconds for a SuspiciousBehavior event with AlertType RansomNote.
 */
using System;
using System.IO;
using System.Threading;
using Quarivio.Core.Behavioral;
using Xunit;

namespace Quarivio.Tests.Protection
{
    public class FileBehaviorAnalyzerTests
    {
        [Fact]
        public void StartWatchesTheGivenFolderForRansomNotes()
        {
            string root = Path.Combine(Path.GetTempPath(), "qv-filebehavior-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            using var analyzer = new FileBehaviorAnalyzer(60000);
            using var note = new ManualResetEventSlim(false);
            // Other alert types are ignored, so only a RansomNote alert sets the event.
            analyzer.SuspiciousBehavior += (s, e) => { if (e.AlertType == "RansomNote") note.Set(); };
            try
            {
                analyzer.Start(new[] { root });
                File.WriteAllText(Path.Combine(root, "DECRYPT.txt"), "pay");
                Assert.True(note.Wait(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                // Stop runs even when the wait fails, and folder deletion errors are ignored.
                analyzer.Stop();
                try { Directory.Delete(root, true); } catch { }
            }
        }
    }
}
