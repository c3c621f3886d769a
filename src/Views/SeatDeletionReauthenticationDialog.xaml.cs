/*
 * Requires the current password before a permanent seat deletion and produces a disposable
 * CurrentAccountActionGrant for the given username and expectedBoundHwid.
 * TryAuthorizeForPermanentSeatDeletion builds the dialog around the shared
 * CurrentAccountReauthentication. Verify_Click calls TryAuthorizePermanentSeatDeletion on a worker
 * thread and parks a granted result in AuthorizedGrant until the static method takes it. Whichever
 * path drops a grant disposes it: cancel, failure, exceptions and closing without a true result. A
 * grant that has been handed over is nulled on the dialog so no later path disposes it.
 */
using System;
using System.Security;
using System.Windows;
using System.Windows.Input;
using Quarivio.Core;
using Quarivio.Themes;

namespace Quarivio.Views
{
    public partial class SeatDeletionReauthenticationDialog : Window
    {
        private readonly CurrentAccountReauthentication _authorization;
        private readonly UserCredentialStore _store;
        private readonly string _username;
        /// <summary>
        /// Passed unchanged to the authorization check; as with the username, null becomes an empty
        /// string.
        /// </summary>
        private readonly string _expectedBoundHwid;

        /// <summary>
        /// Owned by the dialog until the static entry point moves it to the caller and nulls this
        /// property.
        /// </summary>
        internal CurrentAccountActionGrant AuthorizedGrant { get; private set; }
        internal string FailureReason { get; private set; }

        private SeatDeletionReauthenticationDialog(
            CurrentAccountReauthentication authorization,
            UserCredentialStore store,
            string username,
            string expectedBoundHwid)
        {
            _authorization = authorization ?? throw new ArgumentNullException(nameof(authorization));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _username = username ?? string.Empty;
            _expectedBoundHwid = expectedBoundHwid ?? string.Empty;
            InitializeComponent();
            WindowBounds.Attach(this);
            ActorNameText.Text = string.IsNullOrWhiteSpace(_username) ? "Signed-in account" : _username;
            Loaded += (sender, args) => PasswordBox.Focus();
            // OnClosed disposes an unclaimed grant whenever the window closes without a true
            // result.
            Closed += OnClosed;
        }

        internal static bool TryAuthorizeForPermanentSeatDeletion(
            Window owner,
            UserCredentialStore store,
            string username,
            string expectedBoundHwid,
            out CurrentAccountActionGrant grant,
            out string error)
        {
            grant = null;
            var dialog = new SeatDeletionReauthenticationDialog(
                CurrentAccountReauthentication.Current,
                store,
                username,
                expectedBoundHwid);
            try
            {
                if (owner != null && owner.IsVisible) dialog.Owner = owner;
                // Both a true dialog result and a non-null grant are required; a true result with
                // no grant counts as failure.
                var authorized = dialog.ShowDialog() == true && dialog.AuthorizedGrant != null;
                if (authorized)
                {
                    grant = dialog.AuthorizedGrant;
                    // Nulling the property transfers ownership to the caller, so dialog cleanup
                    // cannot dispose the returned grant.
                    dialog.AuthorizedGrant = null;
                    error = null;
                    return true;
                }

                error = dialog.FailureReason ?? "Password verification was cancelled. Nothing was deleted.";
                return false;
            }
            catch
            {
                // If showing the dialog throws, any grant it stored is disposed here, since no
                // caller will receive it.
                dialog.AuthorizedGrant?.Dispose();
                dialog.AuthorizedGrant = null;
                error = "Password verification could not be opened. Nothing was deleted.";
                return false;
            }
        }

        private async void Verify_Click(object sender, RoutedEventArgs e)
        {
            VerifyButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            CloseButton.IsEnabled = false;
            // Holds a grant between receipt and handoff, so the catch can dispose it if an
            // exception interrupts the transfer.
            CurrentAccountActionGrant pendingGrant = null;
            try
            {
                using (var password = PasswordBox.SecurePassword)
                {
                    password.MakeReadOnly();
                    PasswordBox.Clear();
                    StatusText.Text = "Verifying the exact local account...";
                    var result = await System.Threading.Tasks.Task.Run(() =>
                    {
                        var authorized = _authorization.TryAuthorizePermanentSeatDeletion(
                            _store,
                            _username,
                            _expectedBoundHwid,
                            password,
                            out var grant,
                            out var error);
                        return Tuple.Create(authorized, grant, error);
                    });
                    // A grant returned alongside a false result is disposed rather than dropped,
                    // and a true result with a null grant is treated as failure.
                    if (!result.Item1 || result.Item2 == null)
                    {
                        result.Item2?.Dispose();
                        FailureReason = result.Item3;
                        StatusText.Text = result.Item3 ?? "The password was not accepted.";
                        PasswordBox.Focus();
                        return;
                    }

                    pendingGrant = result.Item2;
                    // Any earlier grant is disposed before it is replaced, so the dialog holds at
                    // most one.
                    AuthorizedGrant?.Dispose();
                    AuthorizedGrant = pendingGrant;
                    // Cleared right after the handoff so the catch below does not dispose the
                    // grant that AuthorizedGrant now owns.
                    pendingGrant = null;
                    FailureReason = null;
                    DialogResult = true;
                    Close();
                }
            }
            catch
            {
                pendingGrant?.Dispose();
                // Once DialogResult is true the grant has been accepted for the caller and is
                // kept; otherwise any stored grant is disposed.
                if (DialogResult != true)
                {
                    AuthorizedGrant?.Dispose();
                    AuthorizedGrant = null;
                }
                FailureReason = "Password verification could not be completed. Nothing was deleted.";
                StatusText.Text = FailureReason;
                PasswordBox.Focus();
            }
            finally
            {
                // Runs on every path, so the buttons are re-enabled and the box is left empty
                // whatever the outcome.
                PasswordBox.Clear();
                VerifyButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
                CloseButton.IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            PasswordBox.Clear();
            // Cancelling discards any grant already held, so nothing usable for deletion survives
            // a cancel.
            AuthorizedGrant?.Dispose();
            AuthorizedGrant = null;
            FailureReason = "Password verification was cancelled. Nothing was deleted.";
            DialogResult = false;
            Close();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            PasswordBox.Clear();
            // Closing through the window's own close command leaves DialogResult without a true
            // value, so any stored grant is disposed here rather than left for the caller.
            if (DialogResult != true)
            {
                AuthorizedGrant?.Dispose();
                AuthorizedGrant = null;
            }
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            e.Handled = true;
            // Enter is ignored while a verification is running, which prevents a second
            // overlapping check and a second grant.
            if (!VerifyButton.IsEnabled) return;
            Verify_Click(sender, e);
        }

        private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            try { DragMove(); }
            catch { }
        }
    }
}
