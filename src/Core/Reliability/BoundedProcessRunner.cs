using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Quarivio.Core.Reliability;

/// <summary>
/// Runs one of the fixed system tools from the Windows system folder, never through a shell or
/// the search path. Arguments are passed one by one, standard input is closed after the optional
/// text so no tool waits for a prompt, and the run is bounded twice: at the timeout the tool and
/// everything it started is killed, and at most maximumOutputBytes of its output are kept (the
/// rest is read and dropped so the tool is not blocked on a full pipe).
/// </summary>
internal static class BoundedProcessRunner
{
    internal const int DefaultMaximumOutputBytes = 262144;

    /// <summary>How long output readers may keep draining after the tool has ended or been killed.</summary>
    private static readonly TimeSpan DrainGrace = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Succeeded is true only when the tool ran to completion within the timeout with exit code
    /// 0. OutputTruncated reports that output beyond the cap was dropped; callers must not parse
    /// truncated output. A tool that cannot be found or started gives a failed result.
    /// </summary>
    internal static BoundedProcessResult Run(
        TrustedWindowsTool tool,
        IReadOnlyList<string> arguments,
        TimeSpan timeout,
        int maximumOutputBytes = DefaultMaximumOutputBytes,
        string? standardInput = null)
    {
        string image;
        try
        {
            image = ResolveTool(tool);
        }
        catch (Exception)
        {
            return new BoundedProcessResult();
        }
        return RunImage(image, arguments, timeout, maximumOutputBytes, standardInput);
    }

    /// <summary>Full path of a trusted tool inside the system folder; throws when it is not there.</summary>
    private static string ResolveTool(TrustedWindowsTool tool)
    {
        string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        if (string.IsNullOrEmpty(system))
            throw new DirectoryNotFoundException("The Windows system folder is unavailable.");
        string relative = tool switch
        {
            TrustedWindowsTool.AuditPolicy => "auditpol.exe",
            TrustedWindowsTool.BootConfiguration => "bcdedit.exe",
            TrustedWindowsTool.CommandPrompt => "cmd.exe",
            TrustedWindowsTool.Net => "net.exe",
            TrustedWindowsTool.Netsh => "netsh.exe",
            TrustedWindowsTool.Ping => "PING.EXE",
            TrustedWindowsTool.PowerShell => Path.Combine("WindowsPowerShell", "v1.0", "powershell.exe"),
            TrustedWindowsTool.Registry => "reg.exe",
            TrustedWindowsTool.ServiceControl => "sc.exe",
            TrustedWindowsTool.ScheduledTasks => "schtasks.exe",
            TrustedWindowsTool.SystemInfo => "systeminfo.exe",
            TrustedWindowsTool.Shutdown => "shutdown.exe",
            _ => throw new ArgumentOutOfRangeException(nameof(tool), "The tool is not in the trusted set."),
        };
        string path = Path.Combine(system, relative);
        if (!File.Exists(path))
            throw new FileNotFoundException("The trusted system tool is missing.", path);
        return path;
    }

    /// <summary>The bounded run itself, for an image path already resolved by Run.</summary>
    internal static BoundedProcessResult RunImage(
        string imagePath,
        IReadOnlyList<string> arguments,
        TimeSpan timeout,
        int maximumOutputBytes,
        string? standardInput)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || !Path.IsPathRooted(imagePath))
            throw new ArgumentException("A rooted tool path is required.", nameof(imagePath));
        if (timeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(timeout));
        if (maximumOutputBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximumOutputBytes));

        var startInfo = new ProcessStartInfo(imagePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(imagePath) ?? string.Empty,
        };
        if (arguments != null)
        {
            foreach (string argument in arguments)
                startInfo.ArgumentList.Add(argument ?? string.Empty);
        }

        var capture = new OutputBudget(maximumOutputBytes);
        using (var process = new Process { StartInfo = startInfo })
        {
            try
            {
                if (!process.Start()) return new BoundedProcessResult();
            }
            catch (Exception)
            {
                return new BoundedProcessResult();
            }

            Task stdout = Task.Run(() => capture.Drain(process.StandardOutput.BaseStream, keep: true));
            Task stderr = Task.Run(() => capture.Drain(process.StandardError.BaseStream, keep: false));
            try
            {
                if (!string.IsNullOrEmpty(standardInput)) process.StandardInput.Write(standardInput);
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // The tool may exit without reading its input.
            }

            bool exited = process.WaitForExit(timeout);
            if (!exited)
            {
                try { process.Kill(entireProcessTree: true); } catch (Exception) { }
                try { process.WaitForExit(DrainGrace); } catch (Exception) { }
            }
            try { Task.WaitAll(new[] { stdout, stderr }, DrainGrace); } catch (AggregateException) { }

            int exitCode = -1;
            if (exited)
            {
                // The parameterless wait also lets the redirected streams reach end of file.
                try { process.WaitForExit(); exitCode = process.ExitCode; } catch (Exception) { exited = false; }
            }

            return new BoundedProcessResult
            {
                Succeeded = exited && exitCode == 0,
                OutputTruncated = capture.Truncated,
                StandardOutput = capture.DecodeKept(),
            };
        }
    }

    /// <summary>
    /// One byte budget shared by standard output and standard error; standard output is kept,
    /// standard error only counts toward the budget. Bytes past the budget are read and dropped.
    /// </summary>
    private sealed class OutputBudget
    {
        private readonly object _gate = new object();
        private readonly MemoryStream _kept = new MemoryStream();
        private readonly int _maximum;
        private int _used;

        internal OutputBudget(int maximum) { _maximum = maximum; }

        internal bool Truncated { get; private set; }

        internal void Drain(Stream source, bool keep)
        {
            var buffer = new byte[8192];
            try
            {
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (_gate)
                    {
                        int allowed = Math.Min(read, _maximum - _used);
                        if (allowed < read) Truncated = true;
                        if (allowed <= 0) continue;
                        _used += allowed;
                        if (keep) _kept.Write(buffer, 0, allowed);
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        internal string DecodeKept()
        {
            lock (_gate)
            {
                byte[] bytes = _kept.ToArray();
                return ConsoleEncoding().GetString(bytes);
            }
        }

        /// <summary>System console tools write in the OEM code page of the current culture.</summary>
        private static Encoding ConsoleEncoding()
        {
            try
            {
                int oem = CultureInfo.CurrentCulture.TextInfo.OEMCodePage;
                Encoding? encoding = CodePagesEncodingProvider.Instance.GetEncoding(oem);
                return encoding ?? Encoding.GetEncoding(oem);
            }
            catch (Exception)
            {
                return Encoding.UTF8;
            }
        }
    }
}

internal sealed class BoundedProcessResult
{
    internal bool Succeeded { get; init; }
    internal bool OutputTruncated { get; init; }
    internal string StandardOutput { get; init; } = string.Empty;
}
