// Stand-in for the WPF-UI package (Wpf.Ui.Controls.FluentWindow), which no registry serves here.
// It holds only what Quarivio uses: a Window whose client area can extend over the title bar,
// painted with the program's DxSurface and DxText theme brushes.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Shell;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls
{
    public class FluentWindow : Window
    {
        public FluentWindow()
        {
            SetResourceReference(BackgroundProperty, "DxSurface");
            SetResourceReference(ForegroundProperty, "DxText");
        }

        public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty =
            DependencyProperty.Register(nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
                new PropertyMetadata(false, OnExtendsContentIntoTitleBarChanged));

        public bool ExtendsContentIntoTitleBar
        {
            get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
            set => SetValue(ExtendsContentIntoTitleBarProperty, value);
        }

        private static void OnExtendsContentIntoTitleBarChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var window = (FluentWindow)d;
            if ((bool)e.NewValue)
            {
                // The client area takes the whole frame with no caption strip, so the window's own
                // title-bar buttons get every click; the window drags the title bar itself.
                WindowChrome.SetWindowChrome(window, new WindowChrome
                {
                    CaptionHeight = 0,
                    GlassFrameThickness = new Thickness(0),
                    ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
                    UseAeroCaptionButtons = false
                });
            }
            else
            {
                WindowChrome.SetWindowChrome(window, null);
            }
        }
    }
}
