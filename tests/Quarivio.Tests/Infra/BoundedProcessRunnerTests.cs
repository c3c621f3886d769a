/*
 * RunImage starts an executable with arguments, a timeout, an output cap in characters and
 * optional standard-input text. It returns Succeeded, StandardOutput and OutputTruncated. The
 * first two tests run /bin/sh, and the third checks that Run fails cleanly when the trusted tool
 * cannot be found in the system folder.
 */
using System;
using System.Diagnostics;
using Quarivio.Core.Reliability;
using Xunit;

namespace Quarivio.Tests.Infra
{
    /// <summary>
    /// The trusted tools live in the Windows system folder, so here /bin/sh stands in for one
    /// through the same bounded run that Run uses after resolving the tool.
    /// </summary>
    public class BoundedProcessRunnerTests
    {
        private const string Shell = "/bin/sh";

        [Fact]
        public void StopsAToolAtItsTimeout()
        {
            var clock = Stopwatch.StartNew();
            // The script would sleep 30 s, but the timeout is 1 s; the 15 s check allows slack
            // while still failing if the timeout is ignored.
            var result = BoundedProcessRunner.RunImage(Shell, new[] { "-c", "echo started; sleep 30" },
                TimeSpan.FromSeconds(1), 4096, null);
            clock.Stop();

            Assert.False(result.Succeeded);
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), "the run outlived its timeout: " + clock.Elapsed);
        }

        [Fact]
        public void CapsOutputAndReportsTruncation()
        {
            // 2000 lines of 11 characters each (ten digits and a newline) make 22000 characters,
            // well above the 4096 cap, so output stops at exactly 4096.
            string script = "i=0; while [ $i -lt 2000 ]; do echo 0123456789; i=$((i+1)); done";
            var capped = BoundedProcessRunner.RunImage(Shell, new[] { "-c", script }, TimeSpan.FromSeconds(20), 4096, null);
            Assert.True(capped.OutputTruncated);
            Assert.Equal(4096, capped.StandardOutput.Length);

            // cat echoes the 4-character input, which is under the cap, so it comes back complete;
            // exit code 3 still makes Succeeded false.
            var whole = BoundedProcessRunner.RunImage(Shell, new[] { "-c", "cat; exit 3" }, TimeSpan.FromSeconds(20), 4096, "a b\n");
            Assert.False(whole.OutputTruncated);
            Assert.Equal("a b\n", whole.StandardOutput);
            Assert.False(whole.Succeeded);
        }

        [Fact]
        public void AToolMissingFromTheSystemFolderFailsWithoutRunning()
        {
            // Skipped on Windows. Elsewhere the tool is not in a system folder, so Run must fail
            // with empty output.
            if (OperatingSystem.IsWindows()) return;
            var result = BoundedProcessRunner.Run(TrustedWindowsTool.Ping, new[] { "127.0.0.1" }, TimeSpan.FromSeconds(5));
            Assert.False(result.Succeeded);
            Assert.Equal(string.Empty, result.StandardOutput);
        }
    }
}
