/*
 * Gates a fleet-management action behind the current password. TryAuthorizeForAction first tries
 * to reuse a fresh lease from the shared FleetManagementAuthorization. It opens this modal dialog
 * only when no fresh lease exists and an actor is bound. Verify_Click passes the typed password to
 * TryBeginLease on a worker thread; on success it stores the returned actor and closes with a true
 * result, which the static method then reads back. Cancel and failure paths leave a message in
 * FailureReason for the caller.
 */
using System;
using System.Security;
using System.Windows;
using System.Windows.Input;
using Quarivio.Core.Fleet;
using Quarivio.Themes;

namespace Quarivio.Views
{
    public partial class FleetManagementReauthenticationDialog : Window
    {
        /// <summary>
        /// The shared authorization instance taken from Current by the static entry point; its
        /// TryBeginLease does the password check.
        /// </summary>
        private readonly FleetManagementAuthorization _authorization;

        /// <summary>
        /// Set only after TryBeginLease succeeds, and read by TryAuthorizeForAction once ShowDialog
        /// returns.
        /// </summary>
        internal FleetManagementLeaseActor AuthorizedActor { get; private set; }
        internal string FailureReason { get; private set; }

        /// <summary>
        /// Private, so only TryAuthorizeForAction builds the dialog. A null actor still shows, with
        /// placeholder name and role text.
        /// </summary>
        private FleetManagementReauthenticationDialog(
            FleetManagementAuthorization authorization,
            FleetManagementLeaseActor actor,
            string action)
        {
            _authorization = authorization ?? throw new ArgumentNullException(nameof(authorization));
            InitializeComponent();
            WindowBounds.Attach(this);

            ActorNameText.Text = actor?.Username ?? "Signed-in account";
            ActorRoleText.Text = actor?.Role.ToString() ?? "Unknown";
            ActionText.Text = string.IsNullOrWhiteSpace(action)
                ? "Re-enter your current password to authorize this fleet-management action."
                : action.Trim() + " Re-enter your current password to continue.";
            // Focus is deferred to Loaded so it is requested once the window is shown.
            Loaded += (sender, args) => PasswordBox.Focus();
        }

        internal static bool TryAuthorizeForAction(
            Window owner,
            string action,
            out FleetManagementLeaseActor actor,
            out string error)
        {
            var authorization = FleetManagementAuthorization.Current;
            // A fresh lease skips the prompt entirely: the caller gets the lease actor and no
            // dialog is shown.
            if (authorization.TryGetFreshLease(out actor, out _))
            {
                error = null;
                return true;
            }
            // Without a bound actor there is no account to re-authenticate, so the error from
            // TryGetBoundActor is passed through and no dialog opens.
            if (!authorization.TryGetBoundActor(out var boundActor, out error))
            {
                actor = null;
                return false;
            }

            var dialog = new FleetManagementReauthenticationDialog(
                authorization,
                boundActor,
                action);
            // Owner is set only for a visible window, because WPF rejects an owner that has not
            // been shown.
            if (owner != null && owner.IsVisible) dialog.Owner = owner;
            var confirmed = dialog.ShowDialog() == true;
            actor = confirmed ? dialog.AuthorizedActor : null;
            // When the dialog closed without setting FailureReason, the cancellation message is
            // used.
            error = confirmed ? null : dialog.FailureReason ?? "Authorization was cancelled. No settings were changed.";
            return confirmed && actor != null;
        }

        private async void Verify_Click(object sender, RoutedEventArgs e)
        {
            VerifyButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            CloseButton.IsEnabled = false;
            try
            {
                using (var password = PasswordBox.SecurePassword)
                {
                    // The password is frozen and the box emptied before the slow check, so the
                    // typed text does not stay in the control while verification runs.
                    password.MakeReadOnly();
                    PasswordBox.Clear();
                    StatusText.Text = "Verifying locally...";
                    // TryBeginLease runs off the UI thread so the window stays responsive; its
                    // result and two out values are packed into one tuple because the task returns
                    // a single value.
                    var result = await System.Threading.Tasks.Task.Run(() =>
                    {
                        var success = _authorization.TryBeginLease(
                            password,
                            out var actor,
                            out var failure);
                        return Tuple.Create(success, actor, failure);
                    });
                    if (!result.Item1)
                    {
                        FailureReason = result.Item3;
                        StatusText.Text = result.Item3 ?? "The password was not accepted.";
                        PasswordBox.Focus();
                        return;
                    }

                    AuthorizedActor = result.Item2;
                    FailureReason = null;
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception)
            {
                // Any exception from the check or the UI updates becomes a generic message, and
                // the dialog stays open for another attempt.
                FailureReason = "Password verification could not be completed. No settings were changed.";
                StatusText.Text = FailureReason;
                PasswordBox.Focus();
            }
            finally
            {
                // Runs on success, failure and exception alike, so the buttons disabled at the
                // start are re-enabled and the box is left empty.
                PasswordBox.Clear();
                VerifyButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
                CloseButton.IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            PasswordBox.Clear();
            FailureReason = "Authorization was cancelled. No settings were changed.";
            DialogResult = false;
            Close();
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            e.Handled = true;
            // The button stays disabled while a check is in flight, so pressing Enter cannot start
            // a second, overlapping verification.
            if (!VerifyButton.IsEnabled) return;
            Verify_Click(sender, e);
        }

        private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // DragMove throws when the left button is no longer pressed; that failure is ignored.
            try { DragMove(); }
            catch { }
        }
    }
}
