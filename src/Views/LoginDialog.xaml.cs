/*
 * Runs the sign-in window. It signs a user in against a UserCredentialStore or, until
 * QuarivioSettings reports setup completed, creates an end-user account, and hands the verified
 * account back through AuthenticatedUser with DialogResult true. On load it prefills the username
 * from remembered credentials or the last username, reports whether a local hardware identity can
 * be read, and may queue a silent sign-in with a cached password. _signUpMode, set through
 * ApplyMode or HandleSignUp, decides whether the submit button and the Enter key sign in or sign
 * up. Remember-me data is saved or cleared after each successful login, and cleared when a cached
 * login fails or the user chooses to forget it.
 */
using System;
using System.Media;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Quarivio.Core;

namespace Quarivio.Views
{
    public partial class LoginDialog : Window
    {
        /// <summary>
        /// May be null; then sign-in and sign-up only show an error, and auto-login is never
        /// queued.
        /// </summary>
        private readonly UserCredentialStore? _store;
        private bool _signUpMode;

        public UserAccount? AuthenticatedUser { get; private set; }

        public LoginDialog(UserCredentialStore? store)
        {
            _store = store;
            try
            {
                InitializeComponent();
                Themes.WindowBounds.Attach(this);

                if (VersionText != null)
                    VersionText.Text = "v" + UpdateService.CurrentVersion;
            }
            catch (Exception ex)
            {
                // Writes the exception type, message, stack trace and any inner exception to
                // login-init-error.log under the roaming application data folder. Failures of that
                // write are swallowed so the original exception is rethrown unchanged.
                try { System.IO.File.WriteAllText(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Quarivio", "login-init-error.log"), ex.GetType().FullName + ": " + ex.Message + "\n\n" + ex.StackTrace + (ex.InnerException != null ? "\n\nInner: " + ex.InnerException.GetType().FullName + ": " + ex.InnerException.Message + "\n" + ex.InnerException.StackTrace : "")); }
                catch { }
                throw;
            }
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Once setup is completed, sign-up is hidden and the dialog is forced into sign-in
                // mode. Each element is null-checked and any exception is swallowed so the rest of
                // loading still runs.
                if (QuarivioSettings.Current.SetupCompleted)
                {
                    _signUpMode = false;
                    if (ModeSignIn != null) ModeSignIn.IsChecked = true;
                    if (ModeSignUp != null)
                    {
                        ModeSignUp.IsChecked = false;
                        ModeSignUp.Visibility = Visibility.Collapsed;
                    }
                    ApplyMode(signUp: false);
                }
            }
            catch { }

            RememberedCredentials? remembered = null;
            try { remembered = RememberMeStore.LoadCredentials(); } catch { }

            try
            {
                // The check box starts cleared and is ticked only when a remembered username
                // exists, so it matches what was loaded.
                if (RememberMeCheck != null) RememberMeCheck.IsChecked = false;
                if (remembered != null && !string.IsNullOrEmpty(remembered.Username))
                {
                    if (UsernameBox != null) UsernameBox.Text = remembered.Username;
                    if (ForgetLink != null) ForgetLink.Visibility = Visibility.Visible;
                    if (RememberMeCheck != null) RememberMeCheck.IsChecked = true;
                    if (PasswordBox != null) PasswordBox.Focus();
                }
                else if (UsernameBox != null)
                {
                    // Without remembered credentials, the last username from settings is the
                    // fallback. Focus goes to the password box when a name was filled in,
                    // otherwise to the username box.
                    var lastUser = string.Empty;
                    try { lastUser = QuarivioSettings.Current.LastUsername ?? string.Empty; } catch { }
                    if (!string.IsNullOrEmpty(lastUser))
                    {
                        UsernameBox.Text = lastUser;
                        if (PasswordBox != null) PasswordBox.Focus();
                    }
                    else
                    {
                        UsernameBox.Focus();
                    }
                }
            }
            catch
            {
                try { UsernameBox?.Focus(); } catch { }
            }

            try
            {
                // Falls back to a fresh AdminAuthenticator when the engine has none. The status
                // only says whether a non-blank hardware id came back, and any exception counts as
                // unavailable.
                var adminAuth = QuarivioEngine.AdminAuth ?? new AdminAuthenticator();
                var local = adminAuth?.GetLocalHardwareIdentity();
                string? id = local?.HardwareId;
                bool has = !string.IsNullOrWhiteSpace(id);
                if (DeviceIdentityStatus != null)
                    DeviceIdentityStatus.Text = has ? "Device identity ready" : "Device identity unavailable";
            }
            catch
            {
                if (DeviceIdentityStatus != null)
                    DeviceIdentityStatus.Text = "Device identity unavailable";
            }

            // Silent auto-login: if a remembered password is cached, verify it in the
            // background and skip the dialog entirely on success. On failure we clear
            // the cache and drop the user at the sign-in screen.
            if (remembered != null && remembered.HasPassword && _store != null)
            {
                // Background priority queues the attempt behind input and rendering work, so the
                // window can appear before verification runs.
                Dispatcher.BeginInvoke(new Action(() => TryAutoLogin(remembered)),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
        } 

        private void TryAutoLogin(RememberedCredentials cached)
        {
            if (cached == null || !cached.HasPassword || _store == null) return;
            try
            {
                var attempt = _store.VerifyRemembered(cached.Username ?? string.Empty,
                    cached.Password ?? string.Empty, cached.IsTrusted);
                if (attempt.Result == LoginVerifyResult.Success)
                {
                    AuthenticatedUser = attempt.User;
                    DialogResult = true;
                    Close();
                    return;
                }

                // Any result other than Success, including a locked account or a device mismatch,
                // discards the cached login and unticks remember-me, so the user signs in by hand.
                try { RememberMeStore.Clear(); } catch { }
                if (RememberMeCheck != null) RememberMeCheck.IsChecked = false;
                if (PasswordBox != null) PasswordBox.Clear();
                if (StatusText != null)
                {
                    var msg = attempt.Result switch
                    {
                        LoginVerifyResult.HwidMismatch => "Saved login is bound to another device. Please sign in again.",
                        LoginVerifyResult.AccountLocked => "Saved account is locked. Ask an account manager to unlock it.",
                        LoginVerifyResult.StoreUnavailable => "Protected credential vault is unavailable. Restart Quarivio or run Repair.",
                        _ => "Saved password no longer works. Please re-enter.",
                    };
                    // Uses the warning colour rather than the danger colour used for typed-in
                    // failures; ApplyMode resets it to danger when the mode changes.
                    StatusText.Foreground = ThemeBrush("DxWarning", Brushes.DarkGoldenrod);
                    StatusText.Text = msg;
                }
            }
            catch { }
        }

        private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be dragged by pressing the left button on the root element;
            // exceptions from DragMove are ignored.
            if (e.ChangedButton == MouseButton.Left)
            {
                try { DragMove(); }
                catch { }
            }
        }

        private void ModeSignIn_Checked(object sender, RoutedEventArgs e)
        {
            ApplyMode(signUp: false);
        }

        private void ModeSignUp_Checked(object sender, RoutedEventArgs e)
        {
            ApplyMode(signUp: true);
        }

        private void ApplyMode(bool signUp)
        {
            _signUpMode = signUp;
            // Returns after recording the mode while SubmitButton is still null, leaving all texts
            // untouched; the remaining elements are each null-checked.
            if (SubmitButton == null) return;
            if (HeadingText != null) HeadingText.Text = signUp ? "Create your Quarivio account" : "Sign in to Quarivio";
            if (SubheadingText != null) SubheadingText.Text = signUp
                ? "Pick a username and password for this device's initial protected setup."
                : "Enter your credentials to access protection controls";
            SubmitButton.Content = signUp ? "Create account" : "Sign in";
            if (ConfirmPanel != null) ConfirmPanel.Visibility = signUp ? Visibility.Visible : Visibility.Collapsed;
            if (StatusText != null)
            {
                // Switching modes clears any message and restores the danger colour, so the next
                // error uses it even after an auto-login warning.
                StatusText.Text = "";
                StatusText.Foreground = ThemeBrush("DxDanger", Brushes.Firebrick);
            }
        }

        private void SignIn_Click(object sender, RoutedEventArgs e)
        {
            // Shared by the submit button and the Enter key in the password box, so both follow
            // the current mode.
            if (_signUpMode)
                HandleSignUp();
            else
                HandleSignIn();
        }

        private void HandleSignIn()
        {
            if (_store == null)
            {
                StatusText.Foreground = ThemeBrush("DxDanger", Brushes.Firebrick);
                StatusText.Text = "Credential store unavailable. Reinstall or contact support.";
                return;
            }
            var username = UsernameBox.Text?.Trim() ?? string.Empty;
            // Only the username is trimmed; the password is checked exactly as typed.
            var attempt = _store.VerifyDetailed(username, PasswordBox.Password ?? string.Empty);
            if (attempt.Result != LoginVerifyResult.Success)
            {
                var msg = attempt.Result switch
                {
                    LoginVerifyResult.HwidMismatch => "This account is linked to another device. Run Repair or contact your account manager.",
                    LoginVerifyResult.AccountLocked => "Account locked after too many attempts. Ask an account manager to unlock it.",
                    LoginVerifyResult.StoreUnavailable => "Protected credential vault is unavailable. Restart Quarivio or run Repair.",
                    _ => "Invalid credentials.",
                };
                StatusText.Foreground = ThemeBrush("DxDanger", Brushes.Firebrick);
                StatusText.Text = msg;
                // Only the password is cleared on failure, so the username stays for a retry.
                PasswordBox.Clear();
                return;
            }
            try
            {
                // The password is read again here and is still in the box, because it is cleared
                // only on failure. Save or clear errors are swallowed so they never block a
                // successful sign-in.
                if (RememberMeCheck.IsChecked == true)
                    RememberMeStore.Save(username, PasswordBox.Password ?? string.Empty);
                else
                    RememberMeStore.Clear();
            }
            catch { }
            AuthenticatedUser = attempt.User;
            DialogResult = true;
            Close();
        }

        private void HandleSignUp()
        {
            // Sign-up is refused once setup is completed; the dialog drops back to sign-in mode
            // before showing why.
            if (QuarivioSettings.Current.SetupCompleted)
            {
                _signUpMode = false;
                ApplyMode(signUp: false);
                StatusText.Foreground = ThemeBrush("DxDanger", Brushes.Firebrick);
                StatusText.Text = "New identities must be enrolled through protected setup or an administrator-assigned device workflow.";
                return;
            }
            if (_store == null)
            {
                StatusText.Foreground = ThemeBrush("DxDanger", Brushes.Firebrick);
                StatusText.Text = "Credential store unavailable.";
                return;
            }
            var username = UsernameBox.Text?.Trim() ?? string.Empty;
            var password = PasswordBox.Password ?? string.Empty;
            var confirm = ConfirmPasswordBox.Password ?? string.Empty;
            // Every validation message below uses the danger colour set here once.
            StatusText.Foreground = ThemeBrush("DxDanger", Brushes.Firebrick);
            if (string.IsNullOrWhiteSpace(username))
            {
                StatusText.Text = "Username required.";
                return;
            }
            // Checks run in order: blank username, a password under 15 characters, a confirmation
            // mismatch, then an existing username. For example, "sam" with a 14-character password
            // stops at the length check.
            if (password.Length < 15)
            {
                StatusText.Text = "Use 15 or more characters for the password.";
                return;
            }
            if (password != confirm)
            {
                StatusText.Text = "Passwords do not match.";
                return;
            }
            if (_store.UserExists(username))
            {
                StatusText.Text = $"Username '{username}' is already taken.";
                return;
            }
            // New accounts always get the EndUser role.
            var created = _store.CreateUser(username, password, UserRole.EndUser);
            if (!created)
            {
                // The message depends on IsAvailable: with the store available, a taken name is
                // assumed; otherwise, a save failure.
                StatusText.Text = _store.IsAvailable
                    ? "Could not create account. The username may already exist."
                    : "Account was not created because the protected credential vault could not be saved.";
                return;
            }
            try
            {
                // Remember-me is updated before the follow-up verification, so it is saved even if
                // that verification fails.
                if (RememberMeCheck.IsChecked == true)
                    RememberMeStore.Save(username, password);
                else
                    RememberMeStore.Clear();
            }
            catch { }

            // Verifying right after creation yields the UserAccount returned in AuthenticatedUser.
            // On failure the account still exists, and the dialog switches to sign-in; that
            // ApplyMode call clears the status before the message below is set.
            var attempt = _store.VerifyDetailed(username, password);
            if (attempt.Result != LoginVerifyResult.Success)
            {
                ApplyMode(signUp: false);
                StatusText.Text = attempt.Result == LoginVerifyResult.StoreUnavailable
                    ? "Account login could not be committed to the protected credential vault. Restart Quarivio or run Repair."
                    : "Account created but auto-login failed; please sign in.";
                return;
            }
            AuthenticatedUser = attempt.User;
            DialogResult = true;
            Close();
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return triggers a submit; other keys pass through untouched.
            if (e.Key == Key.Return)
                SignIn_Click(sender, e);
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ForgetLink_Click(object sender, MouseButtonEventArgs e)
        {
            // Clears the stored data first, ignoring errors, then resets the form to a blank state
            // with focus on the username.
            try { RememberMeStore.Clear(); }
            catch { }
            if (UsernameBox != null) UsernameBox.Text = string.Empty;
            if (PasswordBox != null) PasswordBox.Clear();
            if (ConfirmPasswordBox != null) ConfirmPasswordBox.Clear();
            if (ForgetLink != null) ForgetLink.Visibility = Visibility.Collapsed;
            if (RememberMeCheck != null) RememberMeCheck.IsChecked = false;
            if (StatusText != null) StatusText.Text = "";
            if (UsernameBox != null) UsernameBox.Focus();
        }

        private void ForgetLink_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return && e.Key != Key.Space)
                return;
            e.Handled = true;
            // ForgetLink_Click never reads its event args, so null can be passed for them from
            // this keyboard path.
            ForgetLink_Click(sender, null!);
        }

        private Brush ThemeBrush(string resourceKey, Brush fallback)
        {
            // Returns the fallback when the key is missing or the resource is not a Brush.
            return TryFindResource(resourceKey) as Brush ?? fallback;
        }
    }
}
