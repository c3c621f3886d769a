/*
 * Detects keystroke-injection devices by snapshotting the keyboards present at Start and then
 * watching WMI for newly created keyboard instances. A device ID not seen before arms a 20-second
 * window, during which a low-level keyboard hook on its own thread reports the timestamp of each
 * non-injected key-down. OnHardwareKeyDown keeps the last 20 timestamps; when their mean gap is at
 * most 15 ms it logs a warning and adds a DefenseGraph signal, once per window. _lock guards the
 * device set, timestamp queue, armed device and timer, which the WMI thread, the timer thread and
 * the hook thread all share. The hook is always stopped outside _lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using Quarivio.Core.Logging;

namespace Quarivio.Core.Behavioral
{
    /// <summary>
    /// HID injection monitor (BadUSB / keystroke-injection devices). Watches for keyboards that
    /// were not present before; for a short window after such a device arrives it times the
    /// hardware keystrokes and raises an advisory signal when they come faster than a person can
    /// type. Input is never blocked, and no key values are read or kept.
    /// </summary>
    public sealed class HidInjectionDetector : IDisposable
    {
        /// <summary>
        /// How long keystrokes are timed after a new keyboard arrives.
        /// </summary>
        private static readonly TimeSpan ObservationWindow = TimeSpan.FromSeconds(20);

        /// <summary>
        /// An advisory needs this many consecutive key-downs whose mean gap is at most
        /// MaxHumanMeanGapMs. Fast typists average well above 50 ms between keys; injection
        /// devices type at a few milliseconds per key.
        /// </summary>
        private const int BurstKeys = 20;
        /// <summary>
        /// Worked example: 20 timestamps span 19 gaps, so a first-to-last span of 285 ms gives
        /// exactly 15.0 and signals, while 286 ms gives about 15.05 and does not.
        /// </summary>
        private const double MaxHumanMeanGapMs = 15.0;

        private readonly object _lock = new object();
        /// <summary>
        /// Device IDs compared case-insensitively; filled at Start and grown by each arrival, so a
        /// device that is unplugged and returns in the same session does not rearm.
        /// </summary>
        private readonly HashSet<string> _knownKeyboards = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sliding window of at most BurstKeys key-down times, oldest at the front.
        /// </summary>
        private readonly Queue<uint> _keyTimes = new Queue<uint>();
        private readonly IKeyboardTimingHook _hook;
        private ManagementEventWatcher _arrivalWatcher;
        private Timer _windowTimer;
        private string _armedDevice;
        /// <summary>
        /// Limits each armed window to one advisory; Arm resets it.
        /// </summary>
        private bool _signalled;
        /// <summary>
        /// Volatile because IsRunning reads it without taking _lock.
        /// </summary>
        private volatile bool _running;
        private bool _disposed;

        public HidInjectionDetector()
        {
            // The hook is built once but not started; it runs only while a new device's window is
            // open.
            _hook = new LowLevelKeyboardTimingHook(OnHardwareKeyDown);
        }

        public bool IsRunning => _running;
        public string LastRuntimeError { get; private set; }

        public void Start()
        {
            lock (_lock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(HidInjectionDetector));
                // A failed earlier start leaves _running false, so Start can be called again to
                // retry.
                if (_running) return;
                try
                {
                    // Rescanned on every start, so only keyboards created after this snapshot
                    // count as new.
                    _knownKeyboards.Clear();
                    using (var searcher = new ManagementObjectSearcher("SELECT DeviceID FROM Win32_Keyboard"))
                    using (var present = searcher.Get())
                    {
                        foreach (ManagementBaseObject keyboard in present)
                        {
                            string id = Convert.ToString(keyboard["DeviceID"]);
                            if (!string.IsNullOrEmpty(id)) _knownKeyboards.Add(id);
                        }
                    }

                    // WMI polls for new instances every 2 seconds, so arming can lag the device's
                    // arrival by up to that long.
                    var query = new WqlEventQuery("__InstanceCreationEvent", TimeSpan.FromSeconds(2),
                        "TargetInstance ISA 'Win32_Keyboard'");
                    _arrivalWatcher = new ManagementEventWatcher(query);
                    _arrivalWatcher.EventArrived += OnKeyboardArrived;
                    _arrivalWatcher.Start();
                    _running = true;
                    LastRuntimeError = null;
                    try { EventLogger.Instance.Info("HidGuard", "Monitoring keyboard arrivals (" + _knownKeyboards.Count + " present)"); } catch { }
                }
                catch (Exception ex)
                {
                    // No exception leaves Start; a partly built watcher is torn down and _running
                    // stays false.
                    LastRuntimeError = "HID arrival monitoring failed to start: " + ex.GetBaseException().Message;
                    DisposeWatcher();
                    try { EventLogger.Instance.Warning("HidGuard", LastRuntimeError); } catch { }
                }
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (!_running) return;
                // Cleared first so arrival callbacks already queued return early in
                // OnKeyboardArrived.
                _running = false;
                DisposeWatcher();
                Disarm();
            }
            // The hook is stopped outside the lock: its thread may be waiting for the lock in
            // OnHardwareKeyDown.
            try { _hook.Stop(); } catch { }
            try { EventLogger.Instance.Info("HidGuard", "Stopped"); } catch { }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // Marked under the lock so a concurrent Start throws; Stop is then called outside
                // it because Stop takes the lock itself.
                if (_disposed) return;
                _disposed = true;
            }
            Stop();
            try { _hook.Dispose(); } catch { }
        }

        private void OnKeyboardArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // Runs on a WMI thread; the event fields are read before taking _lock.
                var target = e.NewEvent["TargetInstance"] as ManagementBaseObject;
                string id = Convert.ToString(target?["DeviceID"]) ?? string.Empty;
                string name = Convert.ToString(target?["Description"]) ?? "keyboard";
                lock (_lock)
                {
                    if (!_running) return;
                    // A device already seen in this session (a replug) is not new.
                    if (id.Length > 0 && !_knownKeyboards.Add(id)) return;
                    // A second new device while a window is open restarts it: the queue is
                    // cleared, the timer replaced and the new device named.
                    Arm(name + (id.Length > 0 ? " (" + id + ")" : string.Empty));
                }
            }
            catch (Exception ex)
            {
                // Written without _lock; callers only read it as a diagnostic.
                LastRuntimeError = "HID arrival handling failed: " + ex.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Starts timing hardware keystrokes for the observation window. Called under _lock.
        /// </summary>
        private void Arm(string device)
        {
            _armedDevice = device;
            _signalled = false;
            _keyTimes.Clear();
            // Blocks for up to 5 seconds while the hook thread installs the hook; returns at once
            // if the hook is already running.
            _hook.Start();
            // When the hook did not come up, no timer is started and the error is kept for
            // LastRuntimeError.
            if (!_hook.IsRunning)
            {
                LastRuntimeError = _hook.LastError ?? "keystroke timing hook failed to start";
                return;
            }
            _windowTimer?.Dispose();
            // One-shot timer: the infinite period means EndWindow fires once, ObservationWindow
            // after arming.
            _windowTimer = new Timer(_ => EndWindow(), null, ObservationWindow, Timeout.InfiniteTimeSpan);
        }

        private void EndWindow()
        {
            // Runs on a thread-pool thread; disarms under the lock, then stops the hook outside it
            // for the same reason Stop does.
            lock (_lock) Disarm();
            try { _hook.Stop(); } catch { }
        }

        /// <summary>
        /// Ends the observation window; the caller stops the hook after leaving _lock. Called
        /// under _lock.
        /// </summary>
        private void Disarm()
        {
            try { _windowTimer?.Dispose(); } catch { }
            _windowTimer = null;
            // With no armed device, OnHardwareKeyDown ignores every later key.
            _armedDevice = null;
            _keyTimes.Clear();
        }

        /// <summary>
        /// Receives the timestamp (milliseconds, from the input system) of each hardware key-down
        /// while a new device is being observed.
        /// </summary>
        private void OnHardwareKeyDown(uint timeMs)
        {
            string device;
            double meanGap;
            lock (_lock)
            {
                // After a signal, further keys in the same window are ignored.
                if (_armedDevice == null || _signalled) return;
                _keyTimes.Enqueue(timeMs);
                while (_keyTimes.Count > BurstKeys) _keyTimes.Dequeue();
                // Fewer than BurstKeys timestamps means no decision yet.
                if (_keyTimes.Count < BurstKeys) return;

                // Wrap example: first = 4294967290 and timeMs = 100 give an unchecked difference
                // of 106 ms, a mean of about 5.6 ms.
                uint first = _keyTimes.Peek();
                // Unsigned subtraction stays correct across the 49-day tick wrap.
                meanGap = unchecked(timeMs - first) / (double)(BurstKeys - 1);
                if (meanGap > MaxHumanMeanGapMs) return;
                _signalled = true;
                device = _armedDevice;
            }

            // Logging and the graph update happen outside the lock, so the hook thread is not kept
            // waiting on _lock during them; the text holds only the device name and timing.
            string detail = "Possible keystroke injection: a newly connected keyboard, " + device + ", typed " + BurstKeys +
                " keys " + meanGap.ToString("0.0") + " ms apart on average";
            try { EventLogger.Instance.Warning("HidGuard", detail); } catch { }
            try
            {
                // Failures are swallowed so nothing propagates back into the hook callback.
                DefenseGraph.AddSignal(device, 0, null, null, new DefenseSignal
                {
                    Kind = "HidInjection",
                    Detector = "HidInjectionDetector",
                    Detail = detail,
                    Severity = Quarivio.Models.ThreatSeverity.High,
                    MitreTechniqueId = "T1200"
                });
            }
            catch { }
        }

        private void DisposeWatcher()
        {
            // Called under _lock from a failed Start and from Stop.
            if (_arrivalWatcher == null) return;
            try { _arrivalWatcher.EventArrived -= OnKeyboardArrived; } catch { }
            try { _arrivalWatcher.Stop(); } catch { }
            try { _arrivalWatcher.Dispose(); } catch { }
            _arrivalWatcher = null;
        }

        /// <summary>
        /// WH_KEYBOARD_LL hook on its own message-loop thread. Only the timestamp of non-injected
        /// key-down events is passed on; keys injected by software (SendInput) carry
        /// LLKHF_INJECTED and are skipped, so only device input is timed.
        /// </summary>
        private sealed class LowLevelKeyboardTimingHook : IKeyboardTimingHook
        {
            private const int WH_KEYBOARD_LL = 13;
            private const int WM_KEYDOWN = 0x0100;
            private const int WM_SYSKEYDOWN = 0x0104;
            private const int WM_QUIT = 0x0012;
            /// <summary>
            /// Flag bit set in KBDLLHOOKSTRUCT.flags for input generated by software rather than a
            /// device.
            /// </summary>
            private const uint LLKHF_INJECTED = 0x10;

            private readonly Action<uint> _onKeyDown;
            /// <summary>
            /// Kept in a field so the delegate stays reachable while native code holds a pointer to
            /// it; a collected delegate would crash the callback.
            /// </summary>
            private readonly LowLevelKeyboardProc _proc;
            private readonly object _gate = new object();
            private Thread _thread;
            /// <summary>
            /// Set by the hook thread and used by Stop to post WM_QUIT to it; 0 when no loop is
            /// running.
            /// </summary>
            private uint _threadId;
            private volatile bool _running;

            internal LowLevelKeyboardTimingHook(Action<uint> onKeyDown)
            {
                _onKeyDown = onKeyDown;
                _proc = HookProc;
            }

            public bool IsRunning => _running;
            public string LastError { get; private set; }

            public void Start()
            {
                lock (_gate)
                {
                    if (_running) return;
                    var ready = new ManualResetEventSlim(false);
                    _thread = new Thread(() => Run(ready)) { IsBackground = true, Name = "Quarivio HID timing" };
                    _thread.Start();
                    // Run sets the event both on success and in its finally block, so the wait
                    // normally ends early; the caller then checks IsRunning.
                    ready.Wait(TimeSpan.FromSeconds(5));
                    ready.Dispose();
                }
            }

            public void Stop()
            {
                Thread thread;
                lock (_gate)
                {
                    if (_thread == null) return;
                    thread = _thread;
                    _thread = null;
                    // WM_QUIT makes GetMessage return 0 and end the loop; a zero thread ID means
                    // the loop is not running, so nothing is posted.
                    if (_threadId != 0) PostThreadMessage(_threadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
                }
                // Not joined when Stop runs on the hook thread itself, which would wait on its own
                // exit; otherwise waits at most 2 seconds.
                if (thread != Thread.CurrentThread) thread.Join(TimeSpan.FromSeconds(2));
            }

            public void Dispose()
            {
                Stop();
            }

            private void Run(ManualResetEventSlim ready)
            {
                IntPtr hook = IntPtr.Zero;
                try
                {
                    // Recorded before installing the hook so Stop can post WM_QUIT as soon as the
                    // loop exists.
                    _threadId = GetCurrentThreadId();
                    using (var module = Process.GetCurrentProcess().MainModule)
                        hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(module?.ModuleName), 0);
                    if (hook == IntPtr.Zero)
                    {
                        LastError = "SetWindowsHookEx failed: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                        return;
                    }
                    LastError = null;
                    _running = true;
                    ready.Set();
                    MSG msg;
                    // GetMessage returns 0 on WM_QUIT and -1 on error; the greater-than-zero test
                    // ends the loop on both. Hook callbacks arrive on this thread only while it
                    // pumps messages.
                    while (GetMessage(out msg, IntPtr.Zero, 0, 0) > 0)
                    {
                        TranslateMessage(ref msg);
                        DispatchMessage(ref msg);
                    }
                }
                catch (Exception ex)
                {
                    LastError = "keystroke timing hook failed: " + ex.GetBaseException().Message;
                }
                finally
                {
                    // On the failure path the early return skipped the first Set, so this one
                    // releases Start; the event may already be disposed after Start's timeout,
                    // hence the try.
                    if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
                    _running = false;
                    _threadId = 0;
                    try { ready.Set(); } catch { }
                }
            }

            private IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
            {
                // A negative nCode must go straight to CallNextHookEx without processing.
                if (nCode >= 0)
                {
                    int message = wParam.ToInt32();
                    if (message == WM_KEYDOWN || message == WM_SYSKEYDOWN)
                    {
                        // Only the time and flags fields are used; the key code is never passed
                        // on.
                        var data = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
                        if ((data.flags & LLKHF_INJECTED) == 0)
                        {
                            // Exceptions are swallowed so none escape into the native callback.
                            try { _onKeyDown(data.time); } catch { }
                        }
                    }
                }
                // Every event is passed to the next hook, so input is never blocked or altered.
                return CallNextHookEx(IntPtr.Zero, nCode, wParam, lParam);
            }

            private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

            [StructLayout(LayoutKind.Sequential)]
            private struct KBDLLHOOKSTRUCT
            {
                public uint vkCode;
                public uint scanCode;
                public uint flags;
                public uint time;
                public IntPtr dwExtraInfo;
            }

            [StructLayout(LayoutKind.Sequential)]
            private struct MSG
            {
                public IntPtr hwnd;
                public uint message;
                public IntPtr wParam;
                public IntPtr lParam;
                public uint time;
                public int ptX;
                public int ptY;
            }

            /// <summary>
            /// SetLastError lets Run read the failure code through Marshal.GetLastWin32Error.
            /// </summary>
            [DllImport("user32.dll", SetLastError = true)]
            private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

            [DllImport("user32.dll", SetLastError = true)]
            private static extern bool UnhookWindowsHookEx(IntPtr hhk);

            [DllImport("user32.dll")]
            private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll")]
            private static extern int GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

            [DllImport("user32.dll")]
            private static extern bool TranslateMessage(ref MSG lpMsg);

            [DllImport("user32.dll")]
            private static extern IntPtr DispatchMessage(ref MSG lpMsg);

            [DllImport("user32.dll", SetLastError = true)]
            private static extern bool PostThreadMessage(uint idThread, int msg, IntPtr wParam, IntPtr lParam);

            [DllImport("kernel32.dll")]
            private static extern uint GetCurrentThreadId();

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            private static extern IntPtr GetModuleHandle(string lpModuleName);
        }
    }
}
