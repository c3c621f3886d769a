/*
 * A button whose dependency properties push an icon geometry, background brush and glow color onto
 * its named parts IconPath and MainBorder, and whose input handlers scale FabScale: 1.08 on hover,
 * 0.94 with a ripple on press, and back to 1.08 or 1.0 on release. On load a glow ellipse starts
 * pulsing its opacity. The _mouseDown and _keyboardDown flags track press state between handlers.
 * Every animation path falls back to setting the final value directly when DxMotion.Enabled is
 * false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Quarivio.Themes;

namespace Quarivio.Views
{
    public partial class FloatingActionButton : Button
    {
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(
                nameof(Icon),
                typeof(Geometry),
                typeof(FloatingActionButton),
                new PropertyMetadata(null, OnIconChanged));

        public static readonly DependencyProperty BackgroundBrushProperty =
            DependencyProperty.Register(
                nameof(BackgroundBrush),
                typeof(Brush),
                typeof(FloatingActionButton),
                new PropertyMetadata(null, OnBackgroundBrushChanged));

        /// <summary>
        /// Change callbacks run only when a value changes, so the default color alone never builds
        /// a shadow effect on MainBorder.
        /// </summary>
        public static readonly DependencyProperty GlowColorProperty =
            DependencyProperty.Register(
                nameof(GlowColor),
                typeof(Color),
                typeof(FloatingActionButton),
                new PropertyMetadata(Color.FromRgb(0x21, 0x96, 0xF3), OnGlowColorChanged));

        public Geometry Icon
        {
            get => (Geometry)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public Brush BackgroundBrush
        {
            get => (Brush)GetValue(BackgroundBrushProperty);
            set => SetValue(BackgroundBrushProperty, value);
        }

        public Color GlowColor
        {
            get => (Color)GetValue(GlowColorProperty);
            set => SetValue(GlowColorProperty, value);
        }

        /// <summary>
        /// Set by a mouse press and cleared on release or on leaving, so a release that follows
        /// leaving the button does nothing.
        /// </summary>
        private bool _mouseDown;
        /// <summary>
        /// Blocks key auto-repeat from restarting the press animation and ripple while Return or
        /// Space is held.
        /// </summary>
        private bool _keyboardDown;

        public FloatingActionButton()
        {
            InitializeComponent();
            Loaded += FloatingActionButton_Loaded;
        }

        private void FloatingActionButton_Loaded(object sender, RoutedEventArgs e)
        {
            StartGlowPulse();
        }

        /// <summary>
        /// A change is dropped if IconPath is not yet available.
        /// </summary>
        private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FloatingActionButton fab && fab.IconPath != null)
                fab.IconPath.Data = e.NewValue as Geometry;
        }

        private static void OnBackgroundBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FloatingActionButton fab && fab.MainBorder != null)
            {
                // A null brush leaves the previous background in place.
                if (e.NewValue is Brush brush)
                    fab.MainBorder.Background = brush;
            }
        }

        private static void OnGlowColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is FloatingActionButton fab) || fab.MainBorder == null)
                return;

            var color = (Color)e.NewValue;
            fab.MainBorder.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = color,
                BlurRadius = 28,
                ShadowDepth = 0,
                Opacity = 0.7
            };
        }

        private void StartGlowPulse()
        {
            if (!DxMotion.Enabled)
            {
                // Passing null removes any running animation so the local 0.55 opacity is what
                // shows.
                GlowEllipse.BeginAnimation(OpacityProperty, null);
                GlowEllipse.Opacity = 0.55;
                return;
            }

            // Goes from 0.35 to 0.75 in 1.6 s and then back, so each full pulse takes 3.2 s.
            var anim = new DoubleAnimation(0.35, 0.75, new Duration(TimeSpan.FromSeconds(1.6)))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };

            GlowEllipse.BeginAnimation(OpacityProperty, anim);
        }

        private void Root_MouseEnter(object sender, MouseEventArgs e)
        {
            Animate(FabScale, 1.08, 180);
        }

        private void Root_MouseLeave(object sender, MouseEventArgs e)
        {
            Animate(FabScale, 1.0, 180);
            _mouseDown = false;
        }

        /// <summary>
        /// With no From value, the animation starts at the current scale, so a hover or release
        /// that interrupts a press continues smoothly from the midpoint. One animation object
        /// drives both axes to keep the scaling uniform.
        /// </summary>
        private void Animate(ScaleTransform transform, double target, int ms)
        {
            if (!DxMotion.Enabled)
            {
                // Running animations override local values, so they are removed before the target
                // is set.
                transform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                transform.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                transform.ScaleX = target;
                transform.ScaleY = target;
                return;
            }

            var anim = new DoubleAnimation(target, new Duration(TimeSpan.FromMilliseconds(ms)))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            transform.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
            transform.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        }

        private void Root_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _mouseDown = true;
            Animate(FabScale, 0.94, 100);
            PlayRipple();
        }

        private void Root_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_mouseDown)
                return;

            _mouseDown = false;
            // Returns to hover size if the pointer is still over the button, otherwise to normal
            // size.
            Animate(FabScale, IsMouseOver ? 1.08 : 1.0, 150);
        }

        private void Root_KeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key != Key.Return && e.Key != Key.Space) || _keyboardDown)
                return;

            _keyboardDown = true;
            Animate(FabScale, 0.94, 100);
            PlayRipple();
        }

        private void Root_KeyUp(object sender, KeyEventArgs e)
        {
            // The press flag is cleared for either key, whichever one started the press.
            if (e.Key != Key.Return && e.Key != Key.Space)
                return;

            _keyboardDown = false;
            Animate(FabScale, IsMouseOver ? 1.08 : 1.0, 150);
        }

        /// <summary>
        /// The ripple grows from 0 to 2.4 times its size while fading from 0.55 to 0, both over 480
        /// ms. Explicit start values make each press restart the ripple from nothing.
        /// </summary>
        private void PlayRipple()
        {
            RippleScale.ScaleX = 0;
            RippleScale.ScaleY = 0;

            if (!DxMotion.Enabled)
            {
                RippleEllipse.Opacity = 0;
                return;
            }

            RippleEllipse.Opacity = 0.55;

            var scaleEase = new CubicEase { EasingMode = EasingMode.EaseOut };
            var duration = new Duration(TimeSpan.FromMilliseconds(480));

            var x = new DoubleAnimation(0, 2.4, duration) { EasingFunction = scaleEase };
            var y = new DoubleAnimation(0, 2.4, duration) { EasingFunction = scaleEase };
            var o = new DoubleAnimation(0.55, 0.0, duration)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            RippleScale.BeginAnimation(ScaleTransform.ScaleXProperty, x);
            RippleScale.BeginAnimation(ScaleTransform.ScaleYProperty, y);
            RippleEllipse.BeginAnimation(OpacityProperty, o);
        }
    }
}
