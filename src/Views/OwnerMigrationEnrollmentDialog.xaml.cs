/*
 * Prompts for a one-time Owner enrollment code in a password box and returns it through
 * TryCollect, which checks the format again with LicenseClient.IsCanonicalOwnerEnrollmentCode. On
 * Accept the code moves from the box to the EnrollmentCode property. It is then cleared from the
 * dialog once it has been handed over or rejected.
 */
using System.Windows;
using System.Windows.Input;
using Quarivio.Core;
using Quarivio.Themes;

namespace Quarivio.Views
{
    /// <summary>Collect the one-time code without exposing or retaining it in the UI layer.</summary>
    public partial class OwnerMigrationEnrollmentDialog : Window
    {
        internal string EnrollmentCode { get; private set; }

        private OwnerMigrationEnrollmentDialog(string username)
        {
            InitializeComponent();
            WindowBounds.Attach(this);
            // A null username shows the placeholder name Owner in the guidance text.
            GuidanceText.Text = "The protected local account \"" + (username ?? "Owner") +
                                "\" is an Owner. SymeLix must independently confirm the same canonical account and role before migration.";
            Loaded += (sender, args) => EnrollmentCodeBox.Focus();
            // Clearing on Closed empties the box however the window is closed, including paths
            // that bypass the buttons.
            Closed += (sender, args) => EnrollmentCodeBox.Clear();
        }

        internal static bool TryCollect(Window owner, string username, out string enrollmentCode)
        {
            enrollmentCode = null;
            var dialog = new OwnerMigrationEnrollmentDialog(username);
            if (owner != null && owner.IsVisible) dialog.Owner = owner;
            // The format is checked again here, so a true return requires a code that passed
            // validation and not just a dialog that returned true.
            if (dialog.ShowDialog() != true ||
                !LicenseClient.IsCanonicalOwnerEnrollmentCode(dialog.EnrollmentCode))
            {
                dialog.EnrollmentCode = null;
                return false;
            }
            enrollmentCode = dialog.EnrollmentCode;
            // The dialog's copy is dropped once the caller holds the code.
            dialog.EnrollmentCode = null;
            return true;
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            var value = EnrollmentCodeBox.Password ?? string.Empty;
            // The box is emptied before validation, so a rejected code has to be typed again in
            // full.
            EnrollmentCodeBox.Clear();
            if (!LicenseClient.IsCanonicalOwnerEnrollmentCode(value))
            {
                value = null;
                StatusText.Text = "Enter the exact 43-character one-time code issued by the SymeLix Owner portal.";
                EnrollmentCodeBox.Focus();
                return;
            }
            EnrollmentCode = value;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            EnrollmentCodeBox.Clear();
            EnrollmentCode = null;
            DialogResult = false;
            Close();
        }

        private void EnrollmentCodeBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            e.Handled = true;
            // Enter submits directly. Accept_Click runs synchronously, so no in-flight check is
            // done here.
            Accept_Click(sender, e);
        }

        private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            try { DragMove(); }
            catch { }
        }
    }
}
