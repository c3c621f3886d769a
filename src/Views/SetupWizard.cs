/*
 * Runs a first-run window that takes the user from a welcome splash to license-key entry, and then
 * either creates a new local account or signs into the account already linked to this device.
 * ActivateBtn_Click checks the key, asks the licensing server about the key and this device's
 * binding, and stores the outcome in _bindingResolution. The create and sign-in handlers check
 * that result before they do anything. A successful create or sign-in verifies the credentials,
 * commits remember-me state and settings through PersistSetup (rolling back on failure), shows a
 * closing splash, and closes with CompletedOk set. The parent reads the public properties after
 * the window closes, and can take a captured Owner enrollment code once through
 * TakeOwnerEnrollmentCode.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Quarivio.Core;
using Quarivio.Themes;

namespace Quarivio.Views
{
    /// <summary>
    /// Setup wizard for Quarivio.
    ///
    /// Each page is an independent root Grid; a transition hides the current page
    /// and fades in the next. Results are surfaced to the parent through
    /// ActivatedKey, CreatedUser, RememberMe, and RememberPassword.
    /// </summary>
    public partial class SetupWizard : Window
    {
        /// <summary>
        /// Set only by the constructor, which refuses a null or unavailable store, so later
        /// handlers call it without a null check.
        /// </summary>
        private readonly UserCredentialStore _credStore;

        /// <summary>
        /// Created only when motion is enabled, so it can stay null for the window's whole life;
        /// OnClosed stops it through a null-conditional call.
        /// </summary>
        private DispatcherTimer _dotTimer;
        /// <summary>
        /// Cycles 0 to 3 and gives the number of dots shown on the animated label.
        /// </summary>
        private int _dotPhase;

        // Cache license info from the validate call so page builders can read it
        // without another network round-trip.
        private Quarivio.Core.LicenseInfo _info;
        /// <summary>
        /// Starts as a Recovery result, so the create and sign-in handlers refuse to act until an
        /// activation replaces it with Unbound, Bound or PendingSetupResume.
        /// </summary>
        private Quarivio.Core.CurrentDeviceBindingResult _bindingResolution =
            Quarivio.Core.CurrentDeviceBindingResult.Recovery("binding_not_verified");
        /// <summary>
        /// Holds an enrollment code only after the server has accepted a lookup for the key in
        /// _ownerEnrollmentLicenseKey; every path that clears one of the two fields also clears the
        /// other.
        /// </summary>
        private string _ownerEnrollmentCode;
        private string _ownerEnrollmentLicenseKey;

        /// <summary>
        /// Set to true by the create, sign-in and business-continue paths just before Close; the
        /// close button and OnClosed treat false as an abandoned setup.
        /// </summary>
        public bool CompletedOk { get; private set; }
        public bool IsBusiness { get; private set; }
        public string ActivatedKey { get; private set; }
        public UserAccount CreatedUser { get; private set; }

        /// <summary>
        /// Read by PersistSetup, so the create and sign-in paths set it right before persisting.
        /// </summary>
        public bool RememberMe { get; private set; }
        /// <summary>
        /// Holds the plain password only between verification and PersistSetup; it is nulled after
        /// each persist attempt and again in OnClosed.
        /// </summary>
        public string RememberPassword { get; private set; }

        public SetupWizard(UserCredentialStore credStore)
        {
            // A missing or unavailable vault stops construction with an exception, before any UI
            // is built, so no account can be half-created.
            if (credStore == null || !credStore.IsAvailable)
            {
                throw new Quarivio.Core.CredentialStoreUnavailableException(
                    "Protected credential vault is unavailable; setup cannot create a durable account.");
            }
            _credStore = credStore;
            InitializeComponent();
            WindowBounds.Attach(this);

            // DragMove throws unless the left button is actually down, hence the state check
            // before calling it.
            MouseLeftButtonDown += (s, e) =>
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    DragMove();
                }
            };

            // The welcome-to-key sequence starts only once the window is loaded and its named
            // elements exist.
            Loaded += OnLoadedAsync;
        }

        /// <summary>
        /// Hands the cached code out once: it copies the code, then clears both cached fields and
        /// the input box, so a second call returns null. A failure while clearing the box is
        /// ignored so the code is still returned.
        /// </summary>
        internal string TakeOwnerEnrollmentCode()
        {
            string code = _ownerEnrollmentCode;
            _ownerEnrollmentCode = null;
            _ownerEnrollmentLicenseKey = null;
            try { if (OwnerEnrollmentCodeBox != null) OwnerEnrollmentCodeBox.Clear(); }
            catch { }
            return code;
        }

        /// <summary>
        /// The null check on the panel covers the handler running before the named elements are in
        /// place. Turning the option off discards both the cached code and whatever was typed, and
        /// restores the default help text.
        /// </summary>
        private void OwnerEnrollmentToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (OwnerEnrollmentPanel == null) return;
            bool show = OwnerEnrollmentToggle?.IsChecked == true;
            OwnerEnrollmentPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show)
            {
                _ownerEnrollmentCode = null;
                _ownerEnrollmentLicenseKey = null;
                try { OwnerEnrollmentCodeBox?.Clear(); }
                catch { }
                if (OwnerEnrollmentHelp != null)
                {
                    OwnerEnrollmentHelp.Text = "For a pre-provisioned Owner only. It is hidden, used once, and never stored as plain text.";
                }
            }
        }

        /// <summary>
        /// async void event handler; each delay is 1.6 seconds, and each transition is awaited so
        /// the key page is fully faded in before the key is prefilled and focused.
        /// </summary>
        private async void OnLoadedAsync(object sender, RoutedEventArgs e)
        {
            StartDotAnimation();

            // Brief welcome beat then into setup.
            await Task.Delay(1600);
            await TransitionTo(PageWelcome);

            await Task.Delay(1600);
            await TransitionTo(PageKey);

            // Prefill runs before the availability check so the key box is populated even when the
            // enrollment section ends up hidden.
            PrefillProvisionedKey();
            RefreshOwnerEnrollmentAvailability();
            KeyBox.Focus();
        }

        /// <summary>
        /// Only fills an empty key box, so text the user already typed is never overwritten. The
        /// message uses the dim brush so it reads as information rather than an error. Any
        /// exception leaves the box untouched.
        /// </summary>
        private void PrefillProvisionedKey()
        {
            try
            {
                if (KeyBox == null || !string.IsNullOrWhiteSpace(KeyBox.Text)) return;
                var provisioned = Quarivio.Core.LicenseConfig.ReadProvisionedLicenseKey();
                if (!string.IsNullOrEmpty(provisioned))
                {
                    KeyBox.Text = provisioned;
                    if (KeyError != null)
                    {
                        KeyError.Foreground = TryFindResource("DxTextDim") as Brush ?? KeyError.Foreground;
                        KeyError.Text = "License key pre-filled from this device's deployment configuration.";
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The enrollment section is shown only when the active license server URL passes the
        /// official-authority check; an exception while checking counts as not allowed.
        /// </summary>
        private void RefreshOwnerEnrollmentAvailability()
        {
            bool allowed = false;
            try
            {
                allowed = Quarivio.Core.LicenseConfig.IsOfficialOwnerEnrollmentAuthorityUrl(
                    Quarivio.Core.LicenseConfig.GetActiveLicenseServerUrl());
            }
            catch { }

            if (OwnerEnrollmentSection != null)
                OwnerEnrollmentSection.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
            // When enrollment is not allowed, the toggle is forced off and any cached or typed
            // code is discarded, so a hidden section can never carry a code into activation.
            if (allowed || OwnerEnrollmentToggle == null) return;
            OwnerEnrollmentToggle.IsChecked = false;
            _ownerEnrollmentCode = null;
            _ownerEnrollmentLicenseKey = null;
            try { OwnerEnrollmentCodeBox?.Clear(); }
            catch { }
        }

        /// <summary>
        /// Marking the event handled stops the hyperlink's own navigation. Only the two exact
        /// signup and dashboard addresses, compared ordinally as absolute URIs, are opened; any
        /// other target is ignored silently.
        /// </summary>
        private void OpenAccountPortal_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            e.Handled = true;
            string url = e.Uri?.AbsoluteUri;
            if (!string.Equals(url, "https://accounts.example/signup", StringComparison.Ordinal)
                && !string.Equals(url, "https://accounts.example/dashboard", StringComparison.Ordinal))
            {
                return;
            }
            try
            {
                // UseShellExecute hands the URL to the shell, which opens it in the default
                // browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch
            {
                KeyError.Text = "Could not open your browser. Visit accounts.example/signup or accounts.example/dashboard to get your key.";
            }
        }

        // ---------------------------------------------------------- animation

        private void StartDotAnimation()
        {
            // With motion off, no timer is created and both dot labels are blanked once.
            if (!DxMotion.Enabled)
            {
                if (WelcomeDots != null) WelcomeDots.Text = "";
                if (SetupDots != null) SetupDots.Text = "";
                return;
            }
            _dotTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _dotTimer.Tick += (s, e) =>
            {
                // The phase runs 1, 2, 3, 0, giving ".", "..", "..." and then an empty string, one
                // step every 400 ms. Only the label on the page that is currently visible is
                // updated.
                _dotPhase = (_dotPhase + 1) % 4;
                string dots = new string('.', _dotPhase);
                if (PageWelcome.Visibility == Visibility.Visible && WelcomeDots != null) WelcomeDots.Text = dots;
                if (PageSetup.Visibility == Visibility.Visible && SetupDots != null) SetupDots.Text = dots;
            };
            _dotTimer.Start();
        }

        /// <summary>
        /// Every page other than the target that is still visible is collapsed first, so only one
        /// page shows at a time. The target then fades in over 11 steps from 0.0 to 1.0 with 18 ms
        /// delays, about 200 ms in total. Callers that await this continue only after the fade
        /// ends.
        /// </summary>
        private async Task TransitionTo(Grid target)
        {
            Grid[] pages = { PageWelcome, PageSetup, PageKey, PageCreate, PageSignIn, PageBusinessDone };
            foreach (var p in pages)
            {
                if (p != target && p.Visibility == Visibility.Visible)
                    p.Visibility = Visibility.Collapsed;
            }
            target.Visibility = Visibility.Visible;
            if (!DxMotion.Enabled)
            {
                target.Opacity = 1;
                return;
            }
            target.Opacity = 0;
            for (int i = 0; i <= 10; i++)
            {
                target.Opacity = i / 10.0;
                await Task.Delay(18);
            }
        }

        // --------------------------------------------------------- handlers

        private static readonly System.Text.RegularExpressions.Regex KeyRegex =
            new System.Text.RegularExpressions.Regex(
                "^(?:DFX-[A-F0-9]{4}(?:-[A-F0-9]{4}){3}|DFX2-[A-F0-9]{4}(?:-[A-F0-9]{4}){7})$",
                System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Validates the key locally, captures the enrollment choice, asks the server about the key
        /// and the device, resolves which account this device belongs to, and then moves to the
        /// sign-in or create page. Any early return leaves _bindingResolution as a Recovery result.
        /// </summary>
        private async void ActivateBtn_Click(object sender, RoutedEventArgs e)
        {
            KeyError.Foreground = TryFindResource("DxDanger") as Brush ?? KeyError.Foreground;
            KeyError.Text = "";
            string raw = (KeyBox?.Text ?? "").Trim();
            // The pattern accepts only uppercase hex and plain hyphens, so the key is upper-cased,
            // spaces are removed and en or em dashes become hyphens. For example, " dfx-ab12 –
            // cd34" becomes "DFX-AB12-CD34".
            string key = raw.ToUpperInvariant()
                            .Replace(" ", "")
                            .Replace("–", "-")
                            .Replace("—", "-");

            if (string.IsNullOrEmpty(key))
            {
                KeyError.Text = "Enter your license key to continue.";
                return;
            }
            if (!KeyRegex.IsMatch(key))
            {
                KeyError.Text = "Use DFX2 plus eight hexadecimal groups, or a legacy DFX key with four groups.";
                return;
            }

            // Capture this choice before the network round-trip (the toggle can
            // change while we await).
            string ownerEnrollmentCode = null;
            // Read once here; later steps use this snapshot even if the toggle changes during the
            // await.
            bool ownerEnrollmentSelected = OwnerEnrollmentToggle?.IsChecked == true;
            if (ownerEnrollmentSelected)
            {
                string pastedOwnerCode = OwnerEnrollmentCodeBox?.Password ?? string.Empty;
                // An empty box with a code already cached for this exact key reuses that code,
                // which lets the user retry activation after the box was cleared on a previous
                // success.
                if (string.IsNullOrEmpty(pastedOwnerCode) &&
                    !string.IsNullOrEmpty(_ownerEnrollmentCode) &&
                    string.Equals(_ownerEnrollmentLicenseKey, key, StringComparison.Ordinal))
                {
                    ownerEnrollmentCode = _ownerEnrollmentCode;
                }
                else if (!Quarivio.Core.LicenseClient.IsCanonicalOwnerEnrollmentCode(pastedOwnerCode))
                {
                    // Reject a malformed code locally. A code cached for this same
                    // key is kept; one cached for a different key is dropped.
                    if (!string.IsNullOrEmpty(_ownerEnrollmentCode) &&
                        !string.Equals(_ownerEnrollmentLicenseKey, key, StringComparison.Ordinal))
                    {
                        _ownerEnrollmentCode = null;
                        _ownerEnrollmentLicenseKey = null;
                    }
                    KeyError.Text = "Enter the exact 43-character Owner enrollment code issued by the SymeLix portal.";
                    OwnerEnrollmentCodeBox?.Focus();
                    return;
                }
                else
                {
                    ownerEnrollmentCode = pastedOwnerCode;
                }
            }

            // Disabling the button prevents a second concurrent activation; the finally block
            // re-enables it on every exit from the try, including the early returns.
            ActivateBtn.IsEnabled = false;
            ActivateBtn.Content = "Checking...";
            // Reset before the lookup so that a failed or abandoned attempt leaves create and
            // sign-in blocked.
            _bindingResolution = Quarivio.Core.CurrentDeviceBindingResult.Recovery(
                "binding_lookup_in_progress");

            try
            {
                string deviceId = Quarivio.Core.QuarivioEngine.FleetIdentity?.DeviceId ?? string.Empty;
                // The device identity must be non-blank and at most 128 characters before it is
                // sent to the server.
                if (string.IsNullOrWhiteSpace(deviceId) || deviceId.Length > 128)
                {
                    KeyError.Text = "Quarivio is still preparing this device's protected identity. Wait a moment and retry activation.";
                    return;
                }

                var lookupClient = new Quarivio.Core.LicenseClient();
                _info = await lookupClient.LookupKeyAsync(key, deviceId);

                // A null result is treated as a network failure, separate from an explicit
                // rejection that carries a reason.
                if (_info == null)
                {
                    KeyError.Text = "Could not reach the licensing server. Check your internet and try again.";
                    return;
                }
                if (!_info.Granted)
                {
                    KeyError.Text = HumanizeRejectReason(_info.Reason);
                    return;
                }

                // These are recorded as soon as the key is granted, even if a later binding check
                // ends the attempt.
                ActivatedKey = key;
                IsBusiness = _info.IsBusiness;
                // If the server cannot say whether the device or chassis is bound, nothing is
                // created and the user is sent to recovery.
                if (!_info.DeviceBindingKnown || !_info.ChassisBindingKnown)
                {
                    KeyError.Text = BindingRecoveryMessage();
                    return;
                }

                // A binding on either the device or the chassis counts as bound.
                bool boundOnServer = _info.DeviceBound || _info.ChassisBound;

                // An enrollment code only matters when the server says this device is
                // not yet bound. Cache it with the exact key for this activation only.
                if (!boundOnServer && ownerEnrollmentSelected)
                {
                    _ownerEnrollmentCode = ownerEnrollmentCode;
                    _ownerEnrollmentLicenseKey = key;
                    try { OwnerEnrollmentCodeBox?.Clear(); } catch { }
                    if (OwnerEnrollmentHelp != null)
                    {
                        OwnerEnrollmentHelp.Text = "Code secured for this activation. Clear this option to remove it.";
                    }
                }
                else
                {
                    _ownerEnrollmentCode = null;
                    _ownerEnrollmentLicenseKey = null;
                    try { OwnerEnrollmentCodeBox?.Clear(); } catch { }
                    if (boundOnServer && OwnerEnrollmentToggle != null)
                        OwnerEnrollmentToggle.IsChecked = false;
                }

                // ConfigureAwait(true) resumes on the UI thread, which the control updates below
                // require.
                _bindingResolution = boundOnServer
                    ? await DetectHwidBoundUsernameAsync(key, deviceId).ConfigureAwait(true)
                    : Quarivio.Core.CurrentDeviceBindingResult.Unbound();
                // Returns the last username only when an earlier setup with this same key never
                // finished and that user still exists locally; PersistSetup leaves exactly that
                // state behind.
                string existingUser = ResolvePendingSetupResumeUsername(
                    _info.DeviceBindingKnown && _info.ChassisBindingKnown,
                    Quarivio.Core.QuarivioSettings.Current.SetupCompleted,
                    Quarivio.Core.QuarivioSettings.Current.LicenseKey,
                    key,
                    Quarivio.Core.QuarivioSettings.Current.LastUsername,
                    candidate => _credStore.UserExists(candidate));
                // The bootstrap-context check runs only when a resumable username exists.
                bool matchingBootstrapContext = !string.IsNullOrEmpty(existingUser) &&
                    Quarivio.Core.LicenseClient.HasMatchingPendingActivationBootstrapContext(
                        key, deviceId, existingUser);
                // Can replace an Unbound or Recovery result with PendingSetup for that user,
                // letting an interrupted enrollment continue through sign-in instead of creating a
                // second account.
                if (ShouldResumePendingSetup(
                    _bindingResolution?.Status, boundOnServer, existingUser, matchingBootstrapContext))
                {
                    _bindingResolution = Quarivio.Core.CurrentDeviceBindingResult.PendingSetup(existingUser);
                }
                if (_bindingResolution == null ||
                    _bindingResolution.Status == Quarivio.Core.CurrentDeviceBindingStatus.RecoveryRequired)
                {
                    _bindingResolution = Quarivio.Core.CurrentDeviceBindingResult.Recovery(
                        "binding_recovery_required");
                    KeyError.Text = BindingRecoveryMessage();
                    return;
                }
                // The server reports a binding but the lookup found no bound identity; this
                // contradiction is treated as recovery rather than allowing a new account.
                if (boundOnServer &&
                    _bindingResolution.Status == Quarivio.Core.CurrentDeviceBindingStatus.Unbound)
                {
                    _bindingResolution = Quarivio.Core.CurrentDeviceBindingResult.Recovery(
                        "server_binding_identity_missing");
                    KeyError.Text = BindingRecoveryMessage();
                    return;
                }

                // The plan label falls back to Business or Personal when the server gives no plan
                // name.
                string planText = _info.Plan ?? (_info.IsBusiness ? "Business" : "Personal");

                // Bound and resuming devices go to sign-in with the username locked. Any other
                // status reaching this point goes to the create page, where CreateBtn_Click still
                // requires Unbound.
                if (_bindingResolution.Status == Quarivio.Core.CurrentDeviceBindingStatus.Bound ||
                    _bindingResolution.Status == Quarivio.Core.CurrentDeviceBindingStatus.PendingSetupResume)
                {
                    string boundUser = _bindingResolution.Username;
                    // The bound username must exist in the local vault; otherwise no sign-in is
                    // offered.
                    if (string.IsNullOrWhiteSpace(boundUser) || !_credStore.UserExists(boundUser))
                    {
                        _bindingResolution = Quarivio.Core.CurrentDeviceBindingResult.Recovery(
                            "local_identity_missing");
                        KeyError.Text = "This device is linked to an account, but its protected local sign-in identity is missing. Run Repair or contact your administrator to recover access.";
                        return;
                    }
                    bool resumingPendingSetup = _bindingResolution.Status ==
                        Quarivio.Core.CurrentDeviceBindingStatus.PendingSetupResume;
                    SignInUser.Text = boundUser;
                    SignInUser.IsReadOnly = true;
                    if (AuthHeadline != null)
                        AuthHeadline.Text = resumingPendingSetup ? "Finish protected setup" : "Welcome back";
                    if (AuthSubtitle != null)
                        AuthSubtitle.Text = resumingPendingSetup
                            ? "Sign in to the protected local account already created on this device. Quarivio will safely retry the interrupted online enrollment."
                            : "This device is already linked to a slot on your license. Sign in to continue.";
                    SignInPlanLabel.Text = planText;
                    SignInError.Text = "";
                    SignInBtn.Content = "Login";
                    await TransitionTo(PageSignIn);
                    SignInPw.Focus();
                }
                else
                {
                    // Unlocks the username field, which an earlier bound attempt in the same
                    // session may have made read-only.
                    SignInUser.IsReadOnly = false;
                    CreatePlanLabel.Text = planText;
                    CreateError.Text = "";
                    CreateUser.Text = "";
                    await TransitionTo(PageCreate);
                    CreateUser.Focus();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Quarivio.Core.Logging.EventLogger.Instance.Error(
                        "SetupWizard", "Activation error: " + ex);
                }
                catch { }
                KeyError.Text = "Couldn't activate right now. Please check your connection and try again, or contact support.";
            }
            finally
            {
                ActivateBtn.IsEnabled = true;
                ActivateBtn.Content = "Activate";
            }
        }

        /// <summary>
        /// Maps a server rejection reason to user text by substring, case-insensitively. Order
        /// matters: "seat revoked" is tested before the plain "revoked" and "seat" checks, so "Seat
        /// revoked by admin" gets the seat-freed message. A reason that matches nothing is returned
        /// trimmed as is.
        /// </summary>
        private static string HumanizeRejectReason(string raw)
        {
            string r = (raw ?? "").Trim();
            if (string.IsNullOrEmpty(r))
                return "License couldn't be validated. Try again or contact support.";

            string lower = r.ToLowerInvariant();
            if (lower.Contains("timeout") || lower.Contains("unreachable") ||
                lower.Contains("envelope") || lower.Contains("returned 5"))
                return "Couldn't reach the licensing server. Check your internet and try again.";
            if (lower.Contains("seat revoked") || lower.Contains("re-verification required"))
                return "Your seat on this license was freed by an administrator. Contact them to re-enable this device.";
            if (lower.Contains("not found") || lower.Contains("unknown") ||
                lower.Contains("invalid key") || lower.Contains("no such"))
                return "This key isn't registered. Double-check it or contact support.";
            if (lower.Contains("expired"))
                return "This key has expired. Contact support to renew.";
            if (lower.Contains("revoked"))
                return "This key has been revoked. Contact support.";
            if (lower.Contains("seat"))
                return "All seats on this key are in use. Free a seat or upgrade your plan.";
            if (lower.Contains("device"))
                return "This key is already bound to a different device.";
            return r;
        }

        private static string BindingRecoveryMessage()
        {
            return "Quarivio could not safely prove this device's account binding. " +
                   "No account was created. Restore the device token, run Repair, or contact your administrator.";
        }

        /// <summary>
        /// Returns lastUsername only if every condition holds: the binding state is known, setup is
        /// not completed, both keys are non-blank and equal ignoring case and surrounding
        /// whitespace, and the name is non-blank, at most 256 characters, has no surrounding
        /// whitespace and exists locally. Otherwise it returns null, including when the existence
        /// callback throws.
        /// </summary>
        internal static string ResolvePendingSetupResumeUsername(
            bool serverBindingStateKnown,
            bool setupCompleted,
            string storedLicenseKey,
            string activatedLicenseKey,
            string lastUsername,
            Func<string, bool> localUserExists)
        {
            if (!serverBindingStateKnown ||
                setupCompleted ||
                localUserExists == null ||
                string.IsNullOrWhiteSpace(storedLicenseKey) ||
                string.IsNullOrWhiteSpace(activatedLicenseKey) ||
                !string.Equals(
                    storedLicenseKey.Trim(),
                    activatedLicenseKey.Trim(),
                    StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(lastUsername) ||
                lastUsername.Length > 256 ||
                !string.Equals(lastUsername, lastUsername.Trim(), StringComparison.Ordinal))
            {
                return null;
            }
            try { return localUserExists(lastUsername) ? lastUsername : null; }
            catch { return null; }
        }

        /// <summary>
        /// Never resumes when the status is missing or Bound, or when there is no pending name. A
        /// matching bootstrap context is enough on its own. Without one, it resumes only when the
        /// server shows no binding and the status is Unbound; for example Unbound with a server
        /// binding and no context gives false.
        /// </summary>
        internal static bool ShouldResumePendingSetup(
            Quarivio.Core.CurrentDeviceBindingStatus? bindingStatus,
            bool serverIndicatesExistingBinding,
            string pendingUsername,
            bool matchingBootstrapContext)
        {
            if (!bindingStatus.HasValue ||
                bindingStatus.Value == Quarivio.Core.CurrentDeviceBindingStatus.Bound ||
                string.IsNullOrWhiteSpace(pendingUsername))
            {
                return false;
            }
            if (matchingBootstrapContext) return true;
            return !serverIndicatesExistingBinding &&
                bindingStatus.Value == Quarivio.Core.CurrentDeviceBindingStatus.Unbound;
        }

        /// <summary>
        /// Returns the first local user whose stored hardware ID equals this machine's, ignoring
        /// case. It returns null when there is no such user, no local ID, or any exception.
        /// </summary>
        private string FindHwidBoundUsername()
        {
            try
            {
                if (_credStore == null) return null;
                string localHwid = new Quarivio.Core.AdminAuthenticator()
                    .GetLocalHardwareIdentity()?.HardwareId;
                if (string.IsNullOrEmpty(localHwid)) return null;
                var users = _credStore.ListUsers();
                foreach (var u in users)
                {
                    if (u != null && !string.IsNullOrEmpty(u.BoundHwid) &&
                        string.Equals(u.BoundHwid, localHwid, StringComparison.OrdinalIgnoreCase))
                    {
                        return u.Username;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Business and Personal differ only in the mode string written to settings.
        /// </summary>
        private bool PersistBusiness(string user, out string error)
        {
            return PersistSetup(user, "Business", out error);
        }

        private bool PersistPersonal(string user, out string error)
        {
            return PersistSetup(user, "Personal", out error);
        }

        /// <summary>
        /// Writes remember-me state first, then commits settings. If the settings commit fails,
        /// remember-me is restored to the snapshot taken on entry. SetupCompleted is written as
        /// false, together with the key and username that ResolvePendingSetupResumeUsername later
        /// matches.
        /// </summary>
        private bool PersistSetup(string user, string mode, out string error)
        {
            error = null;
            Quarivio.Core.RememberedCredentials previousCredentials = null;
            // If the snapshot cannot be read it stays null, and a rollback then clears remember-me
            // instead of restoring it.
            try { previousCredentials = Quarivio.Core.RememberMeStore.LoadCredentials(); }
            catch { }

            bool remembered;
            try
            {
                // With remember-me off or no password, the stored credentials are cleared instead;
                // a false result from either call, or an exception, fails the whole setup before
                // settings are touched.
                remembered = RememberMe && !string.IsNullOrEmpty(RememberPassword)
                    ? Quarivio.Core.RememberMeStore.Save(user, RememberPassword)
                    : Quarivio.Core.RememberMeStore.Clear();
            }
            catch { remembered = false; }
            if (!remembered)
            {
                error = "Protected remembered-sign-in state could not be committed.";
                return false;
            }

            string commitError;
            if (Quarivio.Core.QuarivioSettings.TryUpdateAndCommit(s =>
            {
                s.LicenseKey = ActivatedKey ?? string.Empty;
                s.SetupMode = mode;
                s.SetupCompleted = false;
                s.LastUsername = user;
                s.LicensePlan = _info?.Plan ?? string.Empty;
                // Tier and seats default to 0 when no license info was cached.
                s.LicenseTier = (int)(_info?.Tier ?? 0);
                s.LicenseSeats = _info?.Seats ?? 0;
            }, out commitError))
            {
                return true;
            }

            bool restored = RestoreRememberedState(previousCredentials);
            try
            {
                Quarivio.Core.Logging.EventLogger.Instance.Error(
                    "SetupWizard", "Protected setup commit failed. " + (commitError ?? string.Empty) +
                    (restored ? string.Empty : " Remembered-sign-in rollback also failed."));
            }
            catch { }
            error = "Protected setup state could not be committed. No session was started.";
            if (!restored) error += " Remembered-sign-in rollback also failed; close Quarivio and run Repair.";
            return false;
        }

        /// <summary>
        /// Returns whether the remembered state was put back: a null snapshot means nothing was
        /// remembered before, so the store is cleared.
        /// </summary>
        private static bool RestoreRememberedState(Quarivio.Core.RememberedCredentials previous)
        {
            try
            {
                return previous == null
                    ? Quarivio.Core.RememberMeStore.Clear()
                    : Quarivio.Core.RememberMeStore.Save(previous.Username, previous.Password);
            }
            catch { return false; }
        }

        /// <summary>
        /// Removes the account created in this attempt after a failed persist; the original error
        /// is returned, with repair advice added when removal fails or throws.
        /// </summary>
        private string RollbackNewAccount(string user, string error)
        {
            bool removed = false;
            try { removed = _credStore.RemoveUser(user); }
            catch { }
            if (!removed) return error + " The new local account could not be rolled back; close Quarivio and run Repair.";
            return error;
        }

        /// <summary>
        /// Closes with CompletedOk set; the parent reads the activation results after closing.
        /// </summary>
        private void BusinessContinueBtn_Click(object sender, RoutedEventArgs e)
        {
            CompletedOk = true;
            Close();
        }

        /// <summary>
        /// Going back keeps _bindingResolution, so returning to the key page and activating again
        /// replaces it.
        /// </summary>
        private async void CreateBack_Click(object sender, RoutedEventArgs e)
        {
            await TransitionTo(PageKey);
            KeyBox.Focus();
        }

        private async void SignInBack_Click(object sender, RoutedEventArgs e)
        {
            await TransitionTo(PageKey);
            KeyBox.Focus();
        }

        /// <summary>
        /// Requires an Unbound resolution. The trimmed username must be 3 to 32 characters; the
        /// password is checked untrimmed and must have at least 15 characters. The account is
        /// created, verified and persisted; a persist failure removes the new account again.
        /// </summary>
        private async void CreateBtn_Click(object sender, RoutedEventArgs e)
        {
            CreateError.Text = "";
            if (_bindingResolution == null ||
                _bindingResolution.Status != Quarivio.Core.CurrentDeviceBindingStatus.Unbound)
            {
                CreateError.Text = BindingRecoveryMessage();
                return;
            }
            string user = (CreateUser?.Text ?? "").Trim();
            string pw = CreatePw?.Password ?? "";

            if (user.Length < 3 || user.Length > 32)
            {
                CreateError.Text = "Username must be 3-32 characters.";
                return;
            }
            if (pw.Length < 15)
            {
                CreateError.Text = "Use 15 or more characters for the password.";
                return;
            }

            try
            {
                if (!_credStore.CreateUser(user, pw, UserRole.EndUser))
                {
                    // CreateUser gives only false on failure; the vault's availability decides
                    // whether to blame a taken name or a failed save.
                    CreateError.Text = _credStore.IsAvailable
                        ? "That username is already taken on this device. Try Sign In instead."
                        : "Account was not created because the protected credential vault could not be saved.";
                    return;
                }

                // Auto-login the brand-new account.
                var v = _credStore.VerifyDetailed(user, pw);
                if (v.Result != LoginVerifyResult.Success)
                {
                    CreateError.Text = v.Result == LoginVerifyResult.StoreUnavailable
                        ? "Account login could not be committed to the protected credential vault. Restart Quarivio or run Repair."
                        : "Account was created, but sign-in verification failed.";
                    return;
                }

                // Set before persisting because PersistSetup reads RememberMe and
                // RememberPassword.
                RememberMe = CreateRemember?.IsChecked == true;
                RememberPassword = RememberMe ? pw : null;
                string persistError;
                if (!(IsBusiness ? PersistBusiness(user, out persistError) : PersistPersonal(user, out persistError)))
                {
                    CreateError.Text = RollbackNewAccount(user, persistError);
                    RememberPassword = null;
                    return;
                }
                CreatedUser = v.User;
                RememberPassword = null;

                await ShowDoneSplashAsync();
                CompletedOk = true;
                Close();
            }
            catch (Exception ex)
            {
                CreateError.Text = ex.Message;
            }
        }

        /// <summary>
        /// The licensee name falls back to "your company" or "Quarivio". The seat count is appended
        /// only when it is above zero, for example " (5 seats)." for 5 seats. Errors are ignored so
        /// the caller still completes and closes.
        /// </summary>
        private async Task ShowDoneSplashAsync()
        {
            try
            {
                string companyName = _info != null && !string.IsNullOrEmpty(_info.LicensedTo)
                    ? _info.LicensedTo
                    : (IsBusiness ? "your company" : "Quarivio");
                BusinessHeadline.Text = "Local sign-in saved.";
                BusinessSubtext.Text = "Quarivio will now finish secure device enrollment for "
                    + companyName + (_info != null && _info.Seats > 0 ? $" ({_info.Seats} seats)." : ".");
                await TransitionTo(PageBusinessDone);
                await Task.Delay(900);
            }
            catch { }
        }

        /// <summary>
        /// The binding check comes first and requires the typed name to equal the resolved bound
        /// username, ignoring case. An empty name therefore normally gets the recovery message
        /// rather than the empty-name prompt.
        /// </summary>
        private void SignInBtn_Click(object sender, RoutedEventArgs e)
        {
            SignInError.Text = "";
            string user = (SignInUser?.Text ?? "").Trim();
            string pw = SignInPw?.Password ?? "";
            if (_bindingResolution == null || (_bindingResolution.Status !=
                Quarivio.Core.CurrentDeviceBindingStatus.Bound &&
                _bindingResolution.Status !=
                Quarivio.Core.CurrentDeviceBindingStatus.PendingSetupResume) ||
                !string.Equals(user, _bindingResolution.Username,
                    StringComparison.OrdinalIgnoreCase))
            {
                SignInError.Text = BindingRecoveryMessage();
                return;
            }

            if (string.IsNullOrEmpty(user))
            {
                SignInError.Text = "Enter your username.";
                SignInUser.Focus();
                return;
            }
            if (string.IsNullOrEmpty(pw))
            {
                SignInError.Text = "Enter your password.";
                SignInPw.Focus();
                return;
            }
            // Checks again that the account exists, because the vault can change after activation
            // resolved the binding.
            if (_credStore != null && !_credStore.UserExists(user))
            {
                SignInError.Text = "The linked account is missing from the protected local vault. Run Repair or contact your administrator.";
                return;
            }

            LoginFlow(user, pw);
        }

        /// <summary>
        /// Missing inputs and any exception both produce a Recovery result, so the caller never
        /// receives an exception or null from this path.
        /// </summary>
        private async Task<Quarivio.Core.CurrentDeviceBindingResult> DetectHwidBoundUsernameAsync(string licenseKey, string deviceId)
        {
            try
            {
                if (string.IsNullOrEmpty(licenseKey) || string.IsNullOrEmpty(deviceId))
                    return Quarivio.Core.CurrentDeviceBindingResult.Recovery("binding_identity_missing");
                var client = new Quarivio.Core.LicenseClient();
                // ConfigureAwait(false) here does not affect the caller, whose own await resumes
                // on the UI thread.
                return await client.FindClaimedFleetUsernameForCurrentDeviceAsync(licenseKey, deviceId)
                        .ConfigureAwait(false);
            }
            catch { }
            return Quarivio.Core.CurrentDeviceBindingResult.Recovery("binding_lookup_failed");
        }

        /// <summary>
        /// Dispatch does not depend on the order of the cases: the default case catches every
        /// result other than the four named ones and reports an incorrect password. On a persist
        /// failure no account is removed, because this account existed before the wizard ran.
        /// </summary>
        private async void LoginFlow(string user, string pw)
        {
            if (string.IsNullOrEmpty(pw)) { SignInError.Text = "Enter your password."; SignInPw.Focus(); return; }

            try
            {
                var attempt = _credStore.VerifyDetailed(user, pw);
                switch (attempt.Result)
                {
                    case LoginVerifyResult.AccountLocked:
                        SignInError.Text = "Account locked after too many failed attempts. Ask an admin to unlock.";
                        return;

                    case LoginVerifyResult.HwidMismatch:
                        SignInError.Text = "This account is bound to a different device. Ask an admin to reset the device binding.";
                        return;

                    case LoginVerifyResult.StoreUnavailable:
                        SignInError.Text = "Protected credential vault is unavailable. Restart Quarivio or run Repair.";
                        return;

                    default:
                        SignInError.Text = $"Incorrect password for \"{user}\".";
                        return;

                    case LoginVerifyResult.Success:
                        RememberMe = SignInRemember?.IsChecked == true;
                        RememberPassword = RememberMe ? pw : null;
                        string persistError;
                        if (!(IsBusiness ? PersistBusiness(user, out persistError) : PersistPersonal(user, out persistError)))
                        {
                            CreatedUser = null;
                            RememberPassword = null;
                            SignInError.Text = persistError;
                            return;
                        }
                        CreatedUser = attempt.User;
                        RememberPassword = null;

                        await ShowDoneSplashAsync();
                        CompletedOk = true;
                        Close();
                        break;
                }
            }
            catch (Exception ex)
            {
                SignInError.Text = "Sign-in error: " + ex.Message;
            }
        }

        /// <summary>
        /// Follows the same validate, create, verify, persist and rollback sequence as
        /// CreateBtn_Click, but reports on the sign-in page and moves focus to the field at fault.
        /// </summary>
        private async void CreateAccountFlow(string user, string pw)
        {
            if (_bindingResolution == null ||
                _bindingResolution.Status != Quarivio.Core.CurrentDeviceBindingStatus.Unbound)
            {
                SignInError.Text = BindingRecoveryMessage();
                return;
            }
            if (user.Length < 3 || user.Length > 32)
            {
                SignInError.Text = "Username must be 3-32 characters.";
                SignInUser.Focus();
                return;
            }
            if (pw.Length < 15)
            {
                SignInError.Text = "New accounts require 15 or more password characters.";
                SignInPw.Focus();
                return;
            }

            try
            {
                if (!_credStore.CreateUser(user, pw, UserRole.EndUser))
                {
                    SignInError.Text = _credStore.IsAvailable
                        ? "That username is already taken on this device. Pick a different one."
                        : "Account was not created because the protected credential vault could not be saved.";
                    return;
                }

                var v = _credStore.VerifyDetailed(user, pw);
                if (v.Result != LoginVerifyResult.Success)
                {
                    SignInError.Text = v.Result == LoginVerifyResult.StoreUnavailable
                        ? "Account login could not be committed to the protected credential vault. Restart Quarivio or run Repair."
                        : "Account was created, but sign-in verification failed.";
                    return;
                }

                RememberMe = SignInRemember?.IsChecked == true;
                RememberPassword = RememberMe ? pw : null;
                string persistError;
                if (!(IsBusiness ? PersistBusiness(user, out persistError) : PersistPersonal(user, out persistError)))
                {
                    SignInError.Text = RollbackNewAccount(user, persistError);
                    RememberPassword = null;
                    return;
                }
                CreatedUser = v.User;
                RememberPassword = null;

                await ShowDoneSplashAsync();
                CompletedOk = true;
                Close();
            }
            catch (Exception ex)
            {
                SignInError.Text = "Create error: " + ex.Message;
            }
        }

        // ---------------------------------------------------- reactive state

        private void SignInUser_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            RefreshAuthState();
        }

        /// <summary>
        /// Switches the headline, subtitle and button label between sign-in and create wording,
        /// depending on whether the trimmed name exists in the local vault; any failure leaves the
        /// current text.
        /// </summary>
        private void RefreshAuthState()
        {
            try
            {
                string u = (SignInUser?.Text ?? "").Trim();
                bool exists = !string.IsNullOrEmpty(u) && _credStore != null && _credStore.UserExists(u);

                if (exists)
                {
                    if (AuthHeadline != null) AuthHeadline.Text = "Welcome back";
                    if (AuthSubtitle != null) AuthSubtitle.Text = "Sign in to the Quarivio account already on this device.";
                    if (SignInBtn != null) SignInBtn.Content = "Login";
                }
                else
                {
                    if (AuthHeadline != null) AuthHeadline.Text = "Create your account";
                    if (AuthSubtitle != null) AuthSubtitle.Text = "No account on this device yet. Pick a username and password - this will be your local sign-in.";
                    if (SignInBtn != null) SignInBtn.Content = "Create Account";
                }
            }
            catch { }
        }

        /// <summary>
        /// Explicitly marks the setup as abandoned before closing.
        /// </summary>
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            CompletedOk = false;
            Close();
        }

        /// <summary>
        /// Stops the animation and removes secrets from memory and the controls. The enrollment
        /// code is kept after a successful close so the parent can still take it once; each control
        /// is cleared in its own try so one failure does not skip the others.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _dotTimer?.Stop();
            if (!CompletedOk)
            {
                _ownerEnrollmentCode = null;
                _ownerEnrollmentLicenseKey = null;
            }
            RememberPassword = null;
            try { if (CreatePw != null) CreatePw.Password = string.Empty; } catch { }
            try { if (SignInPw != null) SignInPw.Password = string.Empty; } catch { }
            try { if (OwnerEnrollmentCodeBox != null) OwnerEnrollmentCodeBox.Clear(); } catch { }
            base.OnClosed(e);
        }
    }
}
