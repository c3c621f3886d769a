/*
 * Checks that EventDatabase.Compact drops entries past retention and writes the rest so a new
 * instance on the same directory reads them back. One entry is stamped 120 days ago and two are
 * current. After compaction and reopening, only the two current entries remain, in order, with no
 * leftover .tmp or .bak files.
 */
using System;
using System.IO;
using System.Linq;
using Quarivio.Core.Logging;
using Xunit;

namespace Quarivio.Tests.Infra
{
    public class EventDatabaseTests
    {
        [Fact]
        public void CompactionPublishesTheRetainedEventsAndTheyReloadAfterRestart()
        {
            string directory = Path.Combine(Path.GetTempPath(), "quarivio-eventdb-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var database = new EventDatabase(directory))
                {
                    database.Append(new LogEntry(LogLevel.Warning, "Old", "expired") { Timestamp = DateTime.UtcNow.AddDays(-120) });
                    database.Append(new LogEntry(LogLevel.Info, "New", "first"));
                    database.Append(new LogEntry(LogLevel.Info, "New", "second"));
                    database.Flush();
                    // Before compaction all three entries are counted, including the old one.
                    Assert.Equal(3, database.Count());

                    database.Compact();
                    Assert.Equal(2, database.Count());
                }

                using (var reopened = new EventDatabase(directory))
                {
                    // The range reaches a year back and would include the 120-day-old entry, so
                    // its absence shows it was removed, not just filtered out.
                    var messages = reopened.GetByDateRange(DateTime.UtcNow.AddDays(-365), DateTime.UtcNow.AddDays(1))
                        .Select(e => e.Message).ToList();
                    Assert.Equal(new[] { "first", "second" }, messages);
                    // No temporary or backup file from compaction may remain in the directory.
                    Assert.DoesNotContain(Directory.GetFiles(directory), f => f.EndsWith(".tmp") || f.EndsWith(".bak"));
                }
            }
            finally
            {
                try { Directory.Delete(directory, true); } catch { }
            }
        }
    }
}
