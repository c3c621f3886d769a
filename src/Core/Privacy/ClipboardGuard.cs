/*
 * Watches clipboard text through a WPF window's message hook and raises advisory events. Start
 * registers the window as a clipboard listener and hooks WndProc. Each clipboard update reads the
 * text and hands it to ObserveText with the current UTC time. Between calls ObserveText keeps the
 * last address, its kind and the time it was seen; any other text clears that state and is scanned
 * for sensitive values, which are reported only in masked form. Stop unhooks and unregisters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Interop;

namespace Quarivio.Core.Privacy
{
    /// <summary>A copied cryptocurrency address replaced by another of the same kind within moments.</summary>
    public sealed class ClipboardHijackEventArgs : EventArgs
    {
        /// <summary>
        /// Kind of address, named by the first matching AddressPatterns entry, for example
        /// "Ethereum address".
        /// </summary>
        public string SuspectedType { get; set; } = string.Empty;
        /// <summary>
        /// The earlier address and the one that replaced it, both trimmed and in full.
        /// </summary>
        public string OriginalContent { get; set; } = string.Empty;
        public string ReplacedContent { get; set; } = string.Empty;
    }

    /// <summary>Sensitive data seen on the clipboard; only a redacted form of the value is kept.</summary>
    public sealed class ClipboardSensitiveDataEventArgs : EventArgs
    {
        /// <summary>
        /// Name of the SensitivePattern that matched, for example "AWS access key".
        /// </summary>
        public string DataType { get; set; } = string.Empty;
        /// <summary>
        /// Produced by Mask: "****" followed by the last four characters once spaces and dashes are
        /// removed, or only "****" for a private key.
        /// </summary>
        public string MaskedValue { get; set; } = string.Empty;
    }

    /// <summary>
    /// Advisory clipboard monitor. It listens for clipboard updates on a window's message loop
    /// (so Start, Stop and the checks run on that window's UI thread), flags a cryptocurrency
    /// address that is swapped for a different address of the same kind within a few seconds
    /// (the clipper pattern), and reports sensitive values in redacted form. It never changes the
    /// clipboard and does not attribute the writer.
    /// </summary>
    public sealed class ClipboardGuard
    {
        /// <summary>
        /// Windows posts this message to a window registered with AddClipboardFormatListener each
        /// time the clipboard content changes.
        /// </summary>
        private const int WM_CLIPBOARDUPDATE = 0x031D;

        /// <summary>A same-kind address replacement faster than this counts as a hijack.</summary>
        internal static readonly TimeSpan ReplacementWindow = TimeSpan.FromSeconds(3);

        /// <summary>
        /// SetLastError lets Start read the Win32 error code through Marshal.GetLastWin32Error
        /// after a failed registration.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool AddClipboardFormatListener(IntPtr hwnd);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

        // Checked in this order; the first match names the address kind.
        private static readonly (string Type, Regex Pattern)[] AddressPatterns =
        {
            ("Bitcoin address", new Regex(@"^(bc1[02-9ac-hj-np-z]{11,71}|[13][a-km-zA-HJ-NP-Z1-9]{25,34})$", RegexOptions.Compiled)),
            ("Ethereum address", new Regex(@"^0x[0-9a-fA-F]{40}$", RegexOptions.Compiled)),
            ("Monero address", new Regex(@"^[48][0-9AB][1-9A-HJ-NP-Za-km-z]{93}$", RegexOptions.Compiled)),
            ("Litecoin address", new Regex(@"^(ltc1[02-9ac-hj-np-z]{11,71}|[LM][a-km-zA-HJ-NP-Z1-9]{26,33})$", RegexOptions.Compiled)),
            ("Tron address", new Regex(@"^T[1-9A-HJ-NP-Za-km-z]{33}$", RegexOptions.Compiled)),
            ("Dogecoin address", new Regex(@"^D[5-9A-HJ-NP-U][1-9A-HJ-NP-Za-km-z]{32}$", RegexOptions.Compiled)),
        };

        /// <summary>
        /// Each pattern reports at most one qualifying match per text. The card pattern accepts 13
        /// to 19 digits, each optionally followed by one space or dash, and its matches are
        /// filtered by PassesLuhn.
        /// </summary>
        private static readonly List<SensitivePattern> SensitivePatterns = new List<SensitivePattern>
        {
            new SensitivePattern("Payment card number", @"\b(?:\d[ -]?){12,18}\d\b", DataSensitivity.Critical, "Financial"),
            new SensitivePattern("AWS access key", @"\b(AKIA|ASIA)[0-9A-Z]{16}\b", DataSensitivity.Critical, "Credential"),
            new SensitivePattern("GitHub token", @"\bgh[pousr]_[A-Za-z0-9]{36,}\b", DataSensitivity.Critical, "Credential"),
            new SensitivePattern("Private key", @"-----BEGIN (?:[A-Z]+ )?PRIVATE KEY-----", DataSensitivity.Critical, "Credential"),
        };

        private HwndSource _source;
        private IntPtr _hwnd;
        /// <summary>
        /// State carried between clipboard updates; a null _lastAddress means no address is waiting
        /// to be compared.
        /// </summary>
        private string _lastAddress;
        private string _lastAddressType;
        private DateTime _lastAddressAt;

        public event EventHandler<ClipboardHijackEventArgs> ClipboardHijackDetected;
        public event EventHandler<ClipboardSensitiveDataEventArgs> SensitiveDataDetected;

        public bool IsMonitoring { get; private set; }
        /// <summary>
        /// Holds the latest start or read failure; a successful Start clears it, and Stop leaves it
        /// as it is.
        /// </summary>
        public string LastRuntimeError { get; private set; }

        public void Start(IntPtr hwnd)
        {
            // A second Start while monitoring keeps the first window and does not register again.
            if (IsMonitoring) return;
            try
            {
                var source = HwndSource.FromHwnd(hwnd);
                // Checked before registration, so when there is no message source nothing has been
                // registered and nothing needs undoing.
                if (source == null)
                    throw new InvalidOperationException("The window handle has no WPF message source.");
                if (!AddClipboardFormatListener(hwnd))
                    throw new InvalidOperationException("AddClipboardFormatListener failed (Win32 error " + Marshal.GetLastWin32Error() + ").");
                // Hooked only after registration has succeeded, so a failed registration leaves no
                // hook behind.
                source.AddHook(WndProc);
                _source = source;
                _hwnd = hwnd;
                // Clears the pending address so that a swap cannot be matched against an address
                // seen before this Start.
                _lastAddress = null;
                _lastAddressType = null;
                IsMonitoring = true;
                LastRuntimeError = null;
            }
            catch (Exception ex)
            {
                // Failures are not thrown to the caller; IsMonitoring stays false and the message
                // is kept here.
                LastRuntimeError = ex.Message;
                IsMonitoring = false;
            }
        }

        public void Stop()
        {
            if (!IsMonitoring) return;
            // Each step is guarded on its own, so a failed unhook still unregisters the listener,
            // and the fields are reset either way.
            try { _source?.RemoveHook(WndProc); } catch { }
            try { if (_hwnd != IntPtr.Zero) RemoveClipboardFormatListener(_hwnd); } catch { }
            _source = null;
            _hwnd = IntPtr.Zero;
            IsMonitoring = false;
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Other messages, and clipboard updates that arrive after Stop, pass through without
            // being read.
            if (msg == WM_CLIPBOARDUPDATE && IsMonitoring)
            {
                try
                {
                    // Only text is read; clipboard content without a text format is ignored.
                    if (System.Windows.Clipboard.ContainsText())
                        ObserveText(System.Windows.Clipboard.GetText(), DateTime.UtcNow);
                }
                catch (Exception ex)
                {
                    // The clipboard can be held open by another process; the next update is read.
                    LastRuntimeError = "Clipboard read failed: " + ex.Message;
                }
            }
            // Returns zero and leaves handled false, so the message still reaches the window's
            // other handlers.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Checks one clipboard text: a same-kind address swap within the window raises
        /// ClipboardHijackDetected; each sensitive value kind found raises SensitiveDataDetected.
        /// </summary>
        internal void ObserveText(string text, DateTime now)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Address checks use the trimmed text; the sensitive scan below uses the untrimmed
            // text.
            string trimmed = text.Trim();

            string addressType = ClassifyAddress(trimmed);
            if (addressType != null)
            {
                // Example: a Bitcoin address copied at 0 s and a different Bitcoin address at 2 s
                // raises a hijack; the same pair at 0 s and 4 s does not. Copying the same address
                // again, or an address of another kind, never raises one.
                if (_lastAddress != null
                    && string.Equals(_lastAddressType, addressType, StringComparison.Ordinal)
                    && !string.Equals(_lastAddress, trimmed, StringComparison.Ordinal)
                    && now - _lastAddressAt <= ReplacementWindow)
                {
                    var hijack = new ClipboardHijackEventArgs
                    {
                        SuspectedType = addressType,
                        OriginalContent = _lastAddress,
                        ReplacedContent = trimmed,
                    };
                    try { ClipboardHijackDetected?.Invoke(this, hijack); } catch { }
                }
                // The new address becomes the reference whether or not a hijack was raised, so the
                // next swap is measured from this copy.
                _lastAddress = trimmed;
                _lastAddressType = addressType;
                _lastAddressAt = now;
                // A text that is an address is not scanned for sensitive data.
                return;
            }

            // Any text that is not an address breaks the chain, so address A, then plain text,
            // then address B within the window is not reported.
            _lastAddress = null;
            _lastAddressType = null;

            foreach (var pattern in SensitivePatterns)
            {
                // Matching runs on the whole text, so a value inside a longer copied passage is
                // still found.
                Match m = pattern.Pattern.Match(text);
                // Card-like matches that fail the Luhn check are skipped in favour of the next
                // match; every other pattern takes its first match.
                while (m.Success && pattern.Name == "Payment card number" && !PassesLuhn(m.Value))
                    m = m.NextMatch();
                if (!m.Success) continue;
                var sensitive = new ClipboardSensitiveDataEventArgs
                {
                    DataType = pattern.Name,
                    MaskedValue = Mask(m.Value),
                };
                // One event per pattern kind, so a text holding both a card number and a GitHub
                // token raises two events.
                try { SensitiveDataDetected?.Invoke(this, sensitive); } catch { }
            }
        }

        internal static string ClassifyAddress(string text)
        {
            // Texts longer than 128 characters are rejected before any regex runs; the longest
            // address any pattern accepts is 95 characters.
            if (string.IsNullOrEmpty(text) || text.Length > 128) return null;
            foreach (var (type, pattern) in AddressPatterns)
            {
                // Order matters: the first pattern that matches names the kind.
                if (pattern.IsMatch(text)) return type;
            }
            return null;
        }

        private static bool PassesLuhn(string candidate)
        {
            int sum = 0, digits = 0;
            bool doubleIt = false;
            // Walks the digits from the right, doubling every second one and subtracting 9 when
            // the double exceeds 9, and skips spaces and dashes. For 4111 1111 1111 1111, the
            // eight undoubled 1s give 8, the seven doubled 1s give 14 and the doubled 4 gives 8,
            // so the sum is 30 and the number passes.
            for (int i = candidate.Length - 1; i >= 0; i--)
            {
                char c = candidate[i];
                if (c < '0' || c > '9') continue;
                int d = c - '0';
                if (doubleIt) { d *= 2; if (d > 9) d -= 9; }
                sum += d;
                doubleIt = !doubleIt;
                digits++;
            }
            // Requires 13 to 19 digits, the same range as the card pattern, and a sum divisible by
            // 10.
            return digits >= 13 && digits <= 19 && sum % 10 == 0;
        }

        /// <summary>Keeps only the last four characters, e.g. "****1111".</summary>
        private static string Mask(string value)
        {
            // A private key header is masked entirely rather than showing its last characters.
            if (value.StartsWith("-----BEGIN", StringComparison.Ordinal)) return "****";
            string compact = value.Replace(" ", string.Empty).Replace("-", string.Empty);
            // For a value of four characters or fewer, the tail would reveal all of it, so only
            // "****" is returned.
            if (compact.Length <= 4)
                return "****";
            return "****" + compact.Substring(compact.Length - 4);
        }
    }
}
