/*
 * Draws a placeholder block for content that is still loading, with a highlight bar sweeping
 * across it. The Shape property picks the corner radius and default size through ApplyShape, which
 * runs on a shape change and again on Loaded. StartShimmer rebuilds the sweep storyboard on Loaded
 * and on every size change, and StopShimmer tears it down on Unloaded. The sweep moves
 * ShimmerBar's X translation from fully left of the control to fully right of it and is skipped
 * when DxMotion.Enabled is false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Quarivio.Themes;

namespace Quarivio.Views
{
    public enum SkeletonShape { Bar, Circle, Card, Text }

    public partial class LoadingSkeleton : UserControl
    {
        /// <summary>
        /// Defaults to Bar. The change callback fires only when the value actually changes, so a
        /// skeleton left at the default relies on the Loaded handler to apply its shape.
        /// </summary>
        public static readonly DependencyProperty ShapeProperty =
            DependencyProperty.Register("Shape", typeof(SkeletonShape), typeof(LoadingSkeleton),
                new PropertyMetadata(SkeletonShape.Bar, OnShapeChanged));

        /// <summary>
        /// The running sweep, or null when none runs.
        /// </summary>
        private Storyboard _shimmerStoryboard;

        public SkeletonShape Shape
        {
            get { return (SkeletonShape)GetValue(ShapeProperty); }
            set { SetValue(ShapeProperty, value); }
        }

        public LoadingSkeleton()
        {
            InitializeComponent();
            Loaded += LoadingSkeleton_Loaded;
            Unloaded += LoadingSkeleton_Unloaded;
            SizeChanged += LoadingSkeleton_SizeChanged;
        }

        private static void OnShapeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as LoadingSkeleton)?.ApplyShape();
        }

        /// <summary>
        /// Sets the same corner radius on BaseBorder and ShimmerHost so both layers share one
        /// outline. Defaults apply only when Width or Height is unset (NaN) or not positive, so
        /// explicit sizes are kept.
        /// </summary>
        private void ApplyShape()
        {
            switch (Shape)
            {
                case SkeletonShape.Circle:
                    if (double.IsNaN(Height) || Height <= 0) Height = 40;
                    if (double.IsNaN(Width) || Width <= 0) Width = 40;
                    // A circle's radius is half its larger side; the 40 by 40 default gives 20.
                    BaseBorder.CornerRadius = new CornerRadius(Math.Max(Width, Height) / 2);
                    ShimmerHost.CornerRadius = BaseBorder.CornerRadius;
                    break;
                case SkeletonShape.Card:
                    BaseBorder.CornerRadius = new CornerRadius(12);
                    ShimmerHost.CornerRadius = new CornerRadius(12);
                    if (double.IsNaN(Height) || Height <= 0) Height = 120;
                    break;
                case SkeletonShape.Text:
                    BaseBorder.CornerRadius = new CornerRadius(4);
                    ShimmerHost.CornerRadius = new CornerRadius(4);
                    if (double.IsNaN(Height) || Height <= 0) Height = 14;
                    break;
                case SkeletonShape.Bar:
                default:
                    BaseBorder.CornerRadius = new CornerRadius(6);
                    ShimmerHost.CornerRadius = new CornerRadius(6);
                    if (double.IsNaN(Height) || Height <= 0) Height = 20;
                    break;
            }
        }

        private void LoadingSkeleton_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyShape();
            StartShimmer();
        }

        private void LoadingSkeleton_Unloaded(object sender, RoutedEventArgs e)
        {
            StopShimmer();
        }

        /// <summary>
        /// Restarts the sweep so the travel distance matches the new width.
        /// </summary>
        private void LoadingSkeleton_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            StartShimmer();
        }

        private void StartShimmer()
        {
            // Stopping first keeps repeated size changes from stacking sweeps.
            StopShimmer();

            // With motion disabled, the bar is hidden and no animation runs.
            if (!DxMotion.Enabled)
            {
                ShimmerBar.Opacity = 0;
                return;
            }

            ShimmerBar.Opacity = 1;

            // Prefers the laid-out width, then an explicit Width, then 200.
            double w = ActualWidth > 0 ? ActualWidth : (double.IsNaN(Width) ? 200 : Width);
            if (w <= 0) w = 200;

            // The bar is at least 120 wide and otherwise 60% of the control. With w = 300 it is
            // 180 wide and travels from -180 to 480, starting and ending wholly outside the
            // control.
            double shimmerW = Math.Max(120, w * 0.6);
            ShimmerBar.Width = shimmerW;

            double from = -shimmerW;
            double to = w + shimmerW;

            var anim = new DoubleAnimation
            {
                From = from,
                To = to,
                Duration = new Duration(TimeSpan.FromMilliseconds(1600)),
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };

            _shimmerStoryboard = new Storyboard();
            Storyboard.SetTarget(anim, ShimmerBar);
            // The path resolves only if ShimmerBar's RenderTransform is a TranslateTransform.
            Storyboard.SetTargetProperty(anim, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.X)"));
            _shimmerStoryboard.Children.Add(anim);
            _shimmerStoryboard.Begin();
        }

        private void StopShimmer()
        {
            if (_shimmerStoryboard != null)
            {
                // Errors from stopping are ignored, and clearing the field makes later calls do
                // nothing.
                try { _shimmerStoryboard.Stop(); } catch { }
                _shimmerStoryboard = null;
            }
        }
    }
}
