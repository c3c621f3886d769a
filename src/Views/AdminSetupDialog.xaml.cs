/*
 * Collects a first administrator username and password and validates them. NewUsername and
 * NewPassword are filled only after validation passes, and the dialog then closes with
 * DialogResult true, so the caller reads them only after a successful ShowDialog.
 */
using System.Windows;
using Quarivio.Core;

namespace Quarivio.Views
{
    public partial class AdminSetupDialog : Window
    {
        public string NewUsername { get; private set; } = "";
        public string NewPassword { get; private set; } = "";

        public AdminSetupDialog()
        {
            InitializeComponent();
            Themes.WindowBounds.Attach(this);
            Loaded += (s, e) => UsernameBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The username is trimmed but the passwords are not. For example, "  ab " passes the
            // 2-character check as "ab", while spaces in a password count toward its 15
            // characters.
            var user = UsernameBox.Text?.Trim() ?? "";
            var pass1 = PasswordBox.Password ?? "";
            var pass2 = ConfirmBox.Password ?? "";

            if (user.Length < 2)
            {
                StatusText.Text = "Username must be at least 2 characters.";
                return;
            }
            if (pass1.Length < 15)
            {
                StatusText.Text = "Use 15 or more characters for the password.";
                return;
            }
            if (pass1 != pass2)
            {
                StatusText.Text = "Passwords do not match.";
                return;
            }

            NewUsername = user;
            NewPassword = pass1;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
