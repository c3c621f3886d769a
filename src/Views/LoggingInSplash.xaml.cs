/*
 * Login splash window whose status line can be updated from any thread.
 */
using System.Windows;
using Quarivio.Themes;

namespace Quarivio.Views
{
    public partial class LoggingInSplash : Window
    {
        public LoggingInSplash()
        {
            InitializeComponent();
            WindowBounds.Attach(this);
        }

        public void SetStatus(string text)
        {
            try
            {
                // Off the UI thread, the call re-runs itself through a blocking Dispatcher.Invoke,
                // and any exception is swallowed.
                if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => SetStatus(text)); return; }
                if (StatusText != null) StatusText.Text = text ?? string.Empty;
            }
            catch { }
        }

        public void SetUserName(string name)
        {
        }
    }
}
