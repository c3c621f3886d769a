/*
 * Wraps the Windows AMSI native API so managed callers can submit strings or byte arrays and get
 * back a named verdict. Each instance owns one native context, guarded by a reader-writer lock.
 * Initialize and Dispose take the write lock, while each scan holds the read lock for its whole
 * open-session, scan, close-session sequence, so the context cannot be torn down mid-scan. The
 * scan methods call Initialize themselves when no context exists. A process-wide semaphore caps
 * native scans across all instances, and every outcome feeds counters and a warning log throttled
 * to once per second.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Quarivio.Core;
using Quarivio.Core.Logging;

namespace Quarivio.Core.Behavioral
{
    /// <summary>
    /// Thin managed wrapper around the Windows Antimalware Scan Interface
    /// (AMSI).
    /// </summary>
    public sealed class AmsiClient : IDisposable
    {
        /// <summary>
        /// Size caps are checked before any lock or native call. Strings over 4,194,304 characters
        /// and buffers over 16,777,216 bytes come back as Rejected without reaching AMSI.
        /// </summary>
        internal const int MaximumStringCharacters = 4 * 1024 * 1024;
        internal const int MaximumBufferBytes = 16 * 1024 * 1024;
        internal const int MaximumConcurrentScans = 4;
        internal static readonly TimeSpan MaximumQueueWait = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Static, so the limit of four concurrent native scans is shared by every AmsiClient
        /// instance in the process. A scan that cannot get a slot within MaximumQueueWait (two
        /// seconds) fails instead of waiting indefinitely.
        /// </summary>
        private static readonly SemaphoreSlim NativeScanSlots =
            new SemaphoreSlim(MaximumConcurrentScans, MaximumConcurrentScans);

        /// <summary>
        /// NoRecursion means a thread holding the read lock cannot then take the write lock. The
        /// scan methods therefore call IsAvailable and Initialize before entering the read lock,
        /// never inside it.
        /// </summary>
        private readonly ReaderWriterLockSlim _lifecycle =
            new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// Guards _lastError and the log-throttle timestamp; the numeric counters are updated with
        /// Interlocked operations instead.
        /// </summary>
        private readonly object _diagnosticLock = new object();
        private int _initialized;        // bool
        private int _disposed;
        private int _scanCount;
        private int _totalRequests;
        private int _totalFailures;
        /// <summary>
        /// Reset to zero by every successful initialize or scan. Oversized rejections and capacity
        /// timeouts also count, so three failures of any kind in a row make HasRepeatedFailures
        /// true.
        /// </summary>
        private int _consecutiveFailures;
        private int _resourceRejections;
        private long _lastFailureUtcTicks;
        /// <summary>
        /// Tick time of the last warning actually written. Zero means none yet, so the first
        /// failure always logs.
        /// </summary>
        private long _lastFailureLogUtcTicks;
        /// <summary>
        /// Failures skipped since the last written warning; cleared when the next one is written,
        /// while _totalSuppressedFailureLogs only grows.
        /// </summary>
        private int _suppressedFailureLogs;
        private long _totalSuppressedFailureLogs;
        private string _lastError;
        /// <summary>
        /// Nonzero only between a successful Initialize and Dispose; scans read it only under the
        /// read lock.
        /// </summary>
        private IntPtr _amsiContext = IntPtr.Zero;

        /// <summary>
        /// Every native call here that returns an int is treated as failed on any nonzero value; no
        /// success code other than 0 is accepted.
        /// </summary>
        [DllImport("amsi.dll", CharSet = CharSet.Unicode, EntryPoint = "AmsiInitialize")]
        private static extern int AmsiInitialize(
            [MarshalAs(UnmanagedType.LPWStr)] string appName,
            out IntPtr amsiContext);

        [DllImport("amsi.dll", CharSet = CharSet.Unicode, EntryPoint = "AmsiUninitialize")]
        private static extern void AmsiUninitialize(IntPtr amsiContext);

        [DllImport("amsi.dll", CharSet = CharSet.Unicode, EntryPoint = "AmsiOpenSession")]
        private static extern int AmsiOpenSession(
            IntPtr amsiContext,
            out IntPtr session);

        [DllImport("amsi.dll", CharSet = CharSet.Unicode, EntryPoint = "AmsiCloseSession")]
        private static extern void AmsiCloseSession(IntPtr amsiContext, IntPtr session);

        [DllImport("amsi.dll", CharSet = CharSet.Unicode, EntryPoint = "AmsiScanString")]
        private static extern int AmsiScanString(
            IntPtr amsiContext,
            [MarshalAs(UnmanagedType.LPWStr)] string @string,
            [MarshalAs(UnmanagedType.LPWStr)] string contentName,
            IntPtr session,
            out int result);

        /// <summary>
        /// ScanBuffer always passes the whole array length, so this wrapper never scans part of an
        /// array.
        /// </summary>
        [DllImport("amsi.dll", CharSet = CharSet.Unicode, EntryPoint = "AmsiScanBuffer")]
        private static extern int AmsiScanBuffer(
            IntPtr amsiContext,
            byte[] buffer,
            uint length,
            [MarshalAs(UnmanagedType.LPWStr)] string contentName,
            IntPtr session,
            out int result);

        public int ScanCount        => Volatile.Read(ref _scanCount);
        public int TotalRequests    => Volatile.Read(ref _totalRequests);
        public int TotalFailures    => Volatile.Read(ref _totalFailures);
        public int ConsecutiveFailures => Volatile.Read(ref _consecutiveFailures);
        public int ResourceRejections   => Volatile.Read(ref _resourceRejections);
        public int SuppressedFailureLogCount => Volatile.Read(ref _suppressedFailureLogs);
        public long TotalSuppressedFailureLogCount =>
            Interlocked.Read(ref _totalSuppressedFailureLogs);
        /// <summary>
        /// Example: an open-session failure, a scan failure and an oversized rejection in sequence
        /// reach 3 and turn this true; one successful scan turns it back to false.
        /// </summary>
        public bool HasRepeatedFailures => ConsecutiveFailures >= 3;
        public string LastError
        {
            get
            {
                lock (_diagnosticLock) return _lastError;
            }
        }
        public DateTime LastFailureUtc
        {
            get
            {
                // Zero ticks means no failure was ever recorded and is reported as
                // DateTime.MinValue rather than a UTC time.
                long ticks = Interlocked.Read(ref _lastFailureUtcTicks);
                return ticks > 0 ? new DateTime(ticks, DateTimeKind.Utc) : DateTime.MinValue;
            }
        }

        /// <summary>
        /// True when AMSI is available on the host AND we successfully
        /// initialized a context.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                // The read lock makes the three fields a consistent snapshot while Initialize or
                // Dispose may be changing them under the write lock.
                _lifecycle.EnterReadLock();
                try
                {
                    return Volatile.Read(ref _disposed) == 0 &&
                        Volatile.Read(ref _initialized) == 1 &&
                        _amsiContext != IntPtr.Zero;
                }
                finally
                {
                    _lifecycle.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// True when AMSI is available and the client has not accumulated a
        /// bounded burst of independent native failures.
        /// </summary>
        public bool IsHealthy => IsAvailable && !HasRepeatedFailures;

        /// <summary>
        /// Initialize the AMSI context. Must be called once before any
        /// ScanString / ScanBuffer calls.
        /// </summary>
        public bool Initialize(string appName = "Quarivio")
        {
            // This fast check without the lock lets a disposed client fail at once. It is repeated
            // under the write lock because Dispose could run between the two checks.
            if (Volatile.Read(ref _disposed) != 0)
            {
                RecordFailure("AMSI client has been disposed.");
                return false;
            }

            _lifecycle.EnterWriteLock();
            try
            {
                if (_disposed != 0)
                {
                    RecordFailure("AMSI client has been disposed.");
                    return false;
                }

                // A second call on a ready client returns true without creating another native
                // context.
                if (_initialized == 1 && _amsiContext != IntPtr.Zero) return true;
                IntPtr context;
                // A null appName falls back to the default, and anything over 128 characters is
                // truncated before it reaches native code.
                int hr = AmsiInitialize(BoundText(appName ?? "Quarivio", 128), out context);
                if (hr != 0 || context == IntPtr.Zero)
                {
                    _amsiContext = IntPtr.Zero;
                    Volatile.Write(ref _initialized, 0);
                    RecordFailure(FormatHresult("AmsiInitialize", hr));
                    try { EventLogger.Instance.Warning("AmsiClient", "AmsiInitialize hr=0x" + hr.ToString("X8")); }
                    catch { }
                    return false;
                }
                _amsiContext = context;
                Volatile.Write(ref _initialized, 1);
                RecordSuccess();
                try { EventLogger.Instance.Info("AmsiClient", "AMSI initialized"); } catch { }
                return true;
            }
            catch (DllNotFoundException)
            {
                // Reached when amsi.dll cannot be loaded. State is reset so IsAvailable stays
                // false, and every later scan tries Initialize again.
                _amsiContext = IntPtr.Zero;
                Volatile.Write(ref _initialized, 0);
                RecordFailure("Windows AMSI is unavailable on this system.");
                return false;
            }
            catch (Exception ex)
            {
                _amsiContext = IntPtr.Zero;
                Volatile.Write(ref _initialized, 0);
                RecordFailure("AMSI initialization failed: " + ex.GetBaseException().Message);
                try { EventLogger.Instance.Warning("AmsiClient", "Init error: " + ex.Message); } catch { }
                return false;
            }
            finally
            {
                _lifecycle.ExitWriteLock();
            }
        }

        /// <summary>
        /// Scan a managed string (typically a PowerShell script block) with
        /// AMSI. The string is handed to AMSI providers unchanged; maximum
        /// length is bounded above. Returns the AMSI verdict for the content.
        /// </summary>
        public AmsiScanResult ScanString(string content, string contentName)
        {
            // Every call counts in TotalRequests, including calls later skipped or rejected.
            Interlocked.Increment(ref _totalRequests);
            if (string.IsNullOrEmpty(content))
                return new AmsiScanResult { Verdict = AmsiVerdict.Skipped, Note = "AMSI skipped empty content" };
            // Order matters: empty content is Skipped before the size check, and oversized content
            // is Rejected even when policy has disabled AMSI.
            if (content.Length > MaximumStringCharacters)
            {
                Interlocked.Increment(ref _resourceRejections);
                return RejectOversized("string", content.Length, MaximumStringCharacters);
            }
            if (!QuarivioSettings.Current.AmsiClientEnabled)
                return new AmsiScanResult { Verdict = AmsiVerdict.Skipped, Note = "AMSI policy is disabled" };
            // Lazy initialization runs before the semaphore and read lock are taken, because
            // calling Initialize while holding the read lock would throw under NoRecursion.
            if (!IsAvailable && !Initialize()) return new AmsiScanResult
            {
                Verdict = AmsiVerdict.Unreachable,
                Note = "AMSI not initialized"
            };

            // A timeout counts both as a resource rejection and as a failure, so sustained
            // saturation also raises ConsecutiveFailures.
            if (!NativeScanSlots.Wait(MaximumQueueWait))
            {
                Interlocked.Increment(ref _resourceRejections);
                return FailResult("AMSI scan capacity was exhausted before the bounded wait elapsed.");
            }
            try
            {
                // Entered inside the try, so the finally still releases the semaphore if entering
                // throws. IsReadLockHeld there avoids exiting a lock that was never entered.
                _lifecycle.EnterReadLock();
                // Re-checked under the read lock because Dispose may have run after the
                // IsAvailable check. Once this lock is held, Dispose blocks until the scan
                // finishes.
                if (_initialized != 1 || _amsiContext == IntPtr.Zero || _disposed != 0)
                    return FailResult("AMSI became unavailable before the scan started.");

                IntPtr session = IntPtr.Zero;
                try
                {
                    // A new session is opened and closed on every call, so no two scans share a
                    // session.
                    int hrOpen = AmsiOpenSession(_amsiContext, out session);
                    if (hrOpen != 0 || session == IntPtr.Zero)
                    {
                        return FailResult(FormatHresult("AmsiOpenSession", hrOpen));
                    }

                    int rawResult;
                    // Only the content name is defaulted and truncated to 512 characters; the
                    // content is passed unmodified.
                    string n = BoundText(contentName ?? "(inline)", 512);
                    int hr = AmsiScanString(_amsiContext, content, n, session, out rawResult);
                    // Counted after the native call returns, whether or not it succeeded.
                    // ScanCount therefore includes failed native scans but not calls rejected
                    // before reaching AMSI.
                    Interlocked.Increment(ref _scanCount);
                    if (hr != 0)
                    {
                        // The raw result is kept on the failure result even though the verdict is
                        // Unreachable.
                        return FailResult(FormatHresult("AmsiScanString", hr), rawResult);
                    }
                    var r = new AmsiScanResult
                    {
                        Verdict = MapVerdict(rawResult),
                        RawResult = rawResult
                    };
                    RecordSuccess();
                    // Runs after RecordSuccess and swallows its own errors, so scoring can add a
                    // note but never turns a successful scan into a failure.
                    AnnotateWithLlmScore(r, content, Protection.LlmContext.PowerShellScript);
                    return r;
                }
                finally
                {
                    // Runs while the read lock is still held, so the session is closed against a
                    // context that Dispose has not yet uninitialized.
                    if (session != IntPtr.Zero) AmsiCloseSession(_amsiContext, session);
                }
            }
            catch (Exception ex)
            {
                // Any managed exception, such as a marshalling error, becomes an Unreachable
                // result instead of propagating to the caller.
                return FailResult("AMSI string scan failed: " + ex.GetBaseException().Message);
            }
            finally
            {
                if (_lifecycle.IsReadLockHeld) _lifecycle.ExitReadLock();
                NativeScanSlots.Release();
            }
        }

        /// <summary>
        /// Appends a tag such as "llm-signal:0.87" to the note when Protection.LlmAdversary.Score
        /// returns LikelyLlm, joining it to any existing note with "; ". The verdict is never
        /// changed, and any exception is swallowed.
        /// </summary>
        private static void AnnotateWithLlmScore(AmsiScanResult result,
            string content, Protection.LlmContext ctx)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(content)) return;
                var score = Protection.LlmAdversary.Score(content, ctx);
                if (score.Verdict == Protection.LlmVerdict.LikelyLlm)
                {
                    string tag = "llm-signal:" + score.Score.ToString("F2");
                    result.Note = string.IsNullOrEmpty(result.Note)
                        ? tag : result.Note + "; " + tag;
                }
            }
            catch { }
        }

        /// <summary>Scan a byte buffer (e.g. Office macro source).</summary>
        public AmsiScanResult ScanBuffer(byte[] buffer, string contentName)
        {
            // Mirrors ScanString, except that a null buffer is treated as empty and no score
            // annotation is added.
            Interlocked.Increment(ref _totalRequests);
            if (buffer == null || buffer.Length == 0)
                return new AmsiScanResult { Verdict = AmsiVerdict.Skipped, Note = "AMSI skipped empty content" };
            if (buffer.Length > MaximumBufferBytes)
            {
                Interlocked.Increment(ref _resourceRejections);
                return RejectOversized("buffer", buffer.Length, MaximumBufferBytes);
            }
            if (!QuarivioSettings.Current.AmsiClientEnabled)
                return new AmsiScanResult { Verdict = AmsiVerdict.Skipped, Note = "AMSI policy is disabled" };
            if (!IsAvailable && !Initialize()) return new AmsiScanResult
            {
                Verdict = AmsiVerdict.Unreachable,
                Note = "AMSI not initialized"
            };

            if (!NativeScanSlots.Wait(MaximumQueueWait))
            {
                Interlocked.Increment(ref _resourceRejections);
                return FailResult("AMSI scan capacity was exhausted before the bounded wait elapsed.");
            }
            try
            {
                _lifecycle.EnterReadLock();
                if (_initialized != 1 || _amsiContext == IntPtr.Zero || _disposed != 0)
                    return FailResult("AMSI became unavailable before the scan started.");

                IntPtr session = IntPtr.Zero;
                try
                {
                    int hrOpen = AmsiOpenSession(_amsiContext, out session);
                    if (hrOpen != 0 || session == IntPtr.Zero)
                    {
                        return FailResult(FormatHresult("AmsiOpenSession", hrOpen));
                    }

                    int rawResult;
                    string n = BoundText(contentName ?? "(buffer)", 512);
                    // The cast to uint is lossless because the length is positive and at most
                    // MaximumBufferBytes.
                    int hr = AmsiScanBuffer(
                        _amsiContext, buffer, (uint)buffer.Length, n, session, out rawResult);
                    Interlocked.Increment(ref _scanCount);
                    if (hr != 0)
                    {
                        return FailResult(FormatHresult("AmsiScanBuffer", hr), rawResult);
                    }
                    RecordSuccess();
                    return new AmsiScanResult
                    {
                        Verdict = MapVerdict(rawResult),
                        RawResult = rawResult
                    };
                }
                finally
                {
                    if (session != IntPtr.Zero) AmsiCloseSession(_amsiContext, session);
                }
            }
            catch (Exception ex)
            {
                return FailResult("AMSI buffer scan failed: " + ex.GetBaseException().Message);
            }
            finally
            {
                if (_lifecycle.IsReadLockHeld) _lifecycle.ExitReadLock();
                NativeScanSlots.Release();
            }
        }

        /// <summary>
        /// Also records a failure, so oversized input counts toward ConsecutiveFailures. Example: a
        /// 20,000,000-byte buffer yields "...20000000 units exceeds the 16777216 unit limit."
        /// </summary>
        private AmsiScanResult RejectOversized(string kind, int actual, int maximum)
        {
            string note = "AMSI " + kind + " rejected at the resource boundary: " +
                actual + " units exceeds the " + maximum + " unit limit.";
            RecordFailure(note);
            return new AmsiScanResult { Verdict = AmsiVerdict.Rejected, Note = note };
        }

        /// <summary>
        /// Every native, capacity or exception failure maps to Unreachable. rawResult defaults to 0
        /// where no native result exists.
        /// </summary>
        private AmsiScanResult FailResult(string note, int rawResult = 0)
        {
            RecordFailure(note);
            return new AmsiScanResult
            {
                Verdict = AmsiVerdict.Unreachable,
                RawResult = rawResult,
                Note = BoundText(note, 512)
            };
        }

        /// <summary>
        /// Counters are updated outside the lock, then the method decides under _diagnosticLock
        /// whether to log. Failures at 0.0 s, 0.3 s and 0.6 s write one warning and suppress two. A
        /// failure at 1.2 s then logs with "2 repetitive warning(s) were suppressed."
        /// </summary>
        private void RecordFailure(string error)
        {
            string bounded = BoundText(error, 512);
            Interlocked.Increment(ref _totalFailures);
            Interlocked.Increment(ref _consecutiveFailures);
            Interlocked.Exchange(ref _lastFailureUtcTicks, DateTime.UtcNow.Ticks);
            string summary = null;
            lock (_diagnosticLock)
            {
                _lastError = bounded;
                long now = DateTime.UtcNow.Ticks;
                const long oneSecond = TimeSpan.TicksPerSecond;
                if (_lastFailureLogUtcTicks == 0 || now - _lastFailureLogUtcTicks >= oneSecond)
                {
                    int suppressed = Interlocked.Exchange(ref _suppressedFailureLogs, 0);
                    _lastFailureLogUtcTicks = now;
                    summary = bounded + (suppressed > 0
                        ? " " + suppressed + " repetitive warning(s) were suppressed."
                        : string.Empty);
                }
                else
                {
                    Interlocked.Increment(ref _suppressedFailureLogs);
                    Interlocked.Increment(ref _totalSuppressedFailureLogs);
                }
            }
            if (summary == null) return;
            // The warning is written after the lock is released, so a slow or throwing logger does
            // not block other threads recording failures.
            try { EventLogger.Instance.Warning("AmsiClient", summary); }
            catch { }
        }

        /// <summary>
        /// Clears only the streak and last error; TotalFailures and LastFailureUtc keep their
        /// values.
        /// </summary>
        private void RecordSuccess()
        {
            Interlocked.Exchange(ref _consecutiveFailures, 0);
            lock (_diagnosticLock) _lastError = null;
        }

        /// <summary>
        /// Null becomes empty, and longer text keeps only its first maximumLength characters; a
        /// 600-character name keeps characters 0 to 511.
        /// </summary>
        private static string BoundText(string value, int maximumLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maximumLength)
                return value ?? string.Empty;
            return value.Substring(0, maximumLength);
        }

        private static string FormatHresult(string operation, int hresult)
        {
            string message;
            // Only the low 16 bits are passed to Win32Exception, reading the HRESULT's code field
            // as a Win32 error; for example, 0x80070005 becomes 5.
            try { message = new Win32Exception(hresult & 0xffff).Message; }
            catch { message = "Windows did not provide an error message"; }
            return operation + " failed with HRESULT 0x" + hresult.ToString("X8") +
                " (" + message + ").";
        }

        /// <summary>
        /// Returns true if the raw AMSI result is 16384 or higher (blocked by
        /// admin or detected). Anything below that is treated as clean.
        /// </summary>
        public static bool IsMalicious(int amsiResult) => amsiResult >= 16384;

        /// <summary>
        /// Translates a raw AMSI <c>AMSI_RESULT</c> to our named verdict.
        /// Use this to convert the value returned by the scan methods so
        /// callers don't have to think in AMSI's native ranges.
        /// </summary>
        internal static AmsiVerdict MapVerdict(int raw)
        {
            // Order matters: 32768 and above is Detected, 16384 to 20479 is BlockedByAdmin,
            // exactly 0 is Clean, and everything else, including 1 and 20480 to 32767, is
            // NotDetected. For example, 16500 maps to BlockedByAdmin.
            if (raw >= 32768)  return AmsiVerdict.Detected;
            if (raw >= 16384 && raw <= 20479) return AmsiVerdict.BlockedByAdmin;
            if (raw == 0)      return AmsiVerdict.Clean;
            return AmsiVerdict.NotDetected;
        }

        public void Dispose()
        {
            _lifecycle.EnterWriteLock();
            try
            {
                // Exchange makes Dispose idempotent. The write lock first waits for in-flight
                // scans holding the read lock, so the context is uninitialized only after their
                // sessions are closed.
                if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
                // Errors from AmsiUninitialize are swallowed, so the handle and flag below are
                // still cleared.
                try { if (_amsiContext != IntPtr.Zero) AmsiUninitialize(_amsiContext); }
                catch { }
                _amsiContext = IntPtr.Zero;
                Volatile.Write(ref _initialized, 0);
            }
            finally
            {
                _lifecycle.ExitWriteLock();
            }
        }
    }
}
