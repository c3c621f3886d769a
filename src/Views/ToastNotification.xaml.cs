/*
 * Shows a sliding toast. Show sets the text, duration and colour scheme. The Loaded handler then
 * slides and fades the control in, starts the auto-dismiss timer and shrinks the progress bar over
 * the same duration. Show has to run before the control loads, because the timer and progress
 * animation read _durationMs only when Loaded fires. Close runs once, whether it comes from the
 * timer, the close button or a caller: it stops the timer, animates out and raises Closed only
 * after the fade finishes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Quarivio.Views
{
    public partial class ToastNotification : UserControl
    {
        private DispatcherTimer _timer;
        /// <summary>
        /// A value of zero or less skips both the timer and the progress animation, so the toast
        /// stays until Close is called.
        /// </summary>
        private int _durationMs;
        /// <summary>
        /// Makes Close run once, so repeat calls neither restart the exit animation nor raise
        /// Closed twice.
        /// </summary>
        private bool _isClosing = false;
        
        public event EventHandler Closed;

        public ToastNotification()
        {
            InitializeComponent();
            this.Loaded += ToastNotification_Loaded;
        }

        /// <summary>
        /// A null title or message shows as empty text. The default keeps the toast for 5000 ms.
        /// </summary>
        public void Show(string title, string message, ToastType type, int durationMs = 5000)
        {
            TitleText.Text = title ?? string.Empty;
            MessageText.Text = message ?? string.Empty;
            _durationMs = durationMs;
            
            ApplyType(type);
        }

        private void ApplyType(ToastType type)
        {
            Color colorPrimary;
            string iconPathStr;

            switch (type)
            {
                case ToastType.Success:
                    colorPrimary = Color.FromRgb(0, 230, 118); // Neon Green
                    iconPathStr = "M12 12 m-10 0 a10 10 0 1 0 20 0 a10 10 0 1 0 -20 0 M7.5 12 L11 15.5 L16.5 9";
                    break;
                case ToastType.Warning:
                    colorPrimary = Color.FromRgb(255, 171, 64); // Vivid Orange
                    iconPathStr = "M12 2 L2 20 H22 Z M12 9 V14 M12 16.5 V17.5";
                    break;
                case ToastType.Error:
                    colorPrimary = Color.FromRgb(255, 82, 82); // Vivid Red
                    iconPathStr = "M12 12 m-10 0 a10 10 0 1 0 20 0 a10 10 0 1 0 -20 0 M8.5 8.5 L15.5 15.5 M15.5 8.5 L8.5 15.5";
                    break;
                default:
                    // Any other type uses the theme's DxAccentGlowColor resource when it is a
                    // Color, otherwise a fixed blue.
                    colorPrimary = TryFindResource("DxAccentGlowColor") is Color accentGlow
                        ? accentGlow
                        : Color.FromRgb(91, 140, 255);
                    iconPathStr = "M12 12 m-10 0 a10 10 0 1 0 20 0 a10 10 0 1 0 -20 0 M12 8 V8.5 M12 11 V16";
                    break;
            }

            // Set icon colors
            IconBg.Color = colorPrimary;
            // The icon strings are WPF path markup, parsed into a new geometry on each call.
            IconPath.Data = Geometry.Parse(iconPathStr);

            // Set progress bar color
            ProgressBar.Background = new SolidColorBrush(colorPrimary);

            // Set border glow color
            RootBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(102, colorPrimary.R, colorPrimary.G, colorPrimary.B));
            // A zero ShadowDepth keeps the shadow centred, so it spreads evenly as a glow in the
            // type colour around the border.
            var dropShadow = new DropShadowEffect
            {
                Color = colorPrimary,
                BlurRadius = 22,
                ShadowDepth = 0,
                Opacity = 0.45
            };
            RootBorder.Effect = dropShadow;
        }

        private void ToastNotification_Loaded(object sender, RoutedEventArgs e)
        {
            // These run on Loaded, so they use whatever duration Show stored before the control
            // entered the visual tree.
            AnimateIn();
            StartAutoDismissTimer();
            AnimateProgressBar();
        }

        private void AnimateIn()
        {
            // Slide in from the right while fading in
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(350))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            this.BeginAnimation(OpacityProperty, fade);

            // Starts 420 units to the right, the same offset Close slides back out to.
            var slide = new DoubleAnimation(420, 0, TimeSpan.FromMilliseconds(400))
            {
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 }
            };

            // Reuses an existing TranslateTransform, or installs one already offset by 420 so the
            // first frame sits off to the right. Close animates the slide only when this transform
            // is present.
            if (!(RenderTransform is TranslateTransform transform))
            {
                transform = new TranslateTransform(420, 0);
                RenderTransform = transform;
            }

            transform.BeginAnimation(TranslateTransform.XProperty, slide);
        }

        private void AnimateProgressBar()
        {
            if (_durationMs <= 0) return;
            
            var progressWidth = ProgressBar.Width;
            // Animates from the bar's set Width down to 0 over the toast duration, so the bar
            // empties as the timer fires.
            var widthAnim = new DoubleAnimation(progressWidth, 0, TimeSpan.FromMilliseconds(_durationMs))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            ProgressBar.BeginAnimation(WidthProperty, widthAnim);
        }

        private void StartAutoDismissTimer()
        {
            if (_durationMs <= 0) return;
            
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(_durationMs);
            _timer.Tick += (s, e) =>
            {
                // Stopping inside the tick makes the timer fire only once.
                _timer.Stop();
                Close();
            };
            _timer.Start();
        }

        public void Close()
        {
            if (_isClosing) return;
            _isClosing = true;
            
            // Stops a pending timer so a manual close is not followed by a tick.
            _timer?.Stop();

            // Slide out to the right while fading out
            var fadeOut = new DoubleAnimation(this.Opacity, 0, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            // Closed is raised only when the 300 ms fade completes. Starting from the current
            // Opacity avoids a jump if the fade-in is still running.
            fadeOut.Completed += (s, e) =>
            {
                Closed?.Invoke(this, EventArgs.Empty);
            };
            this.BeginAnimation(OpacityProperty, fadeOut);

            if (RenderTransform is TranslateTransform transform)
            {
                // Starting from transform.X continues from wherever the slide-in has reached.
                var slideOut = new DoubleAnimation(transform.X, 420, TimeSpan.FromMilliseconds(300))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                };
                transform.BeginAnimation(TranslateTransform.XProperty, slideOut);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
