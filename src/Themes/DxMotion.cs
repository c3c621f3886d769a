/*
 * Attached properties that opt WPF elements into short motion effects from XAML: fade or slide
 * entrances, hover lift, a counting-number ticker, a pulsing drop-shadow glow, staggered child
 * entrances and a width fill. Each property's change callback defers its work to the element's
 * Loaded event when needed, using a one-shot handler. It then starts DoubleAnimations directly on
 * the element or on its render transform. The Enabled flag is checked first, and when it is false
 * the element jumps straight to its end state. Enter, HoverLift and StaggerChildren all share the
 * same TranslateTransform obtained through EnsureTranslate, and Enter and StaggerChildren share
 * the private Played flag.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace Quarivio.Themes
{
    /// <summary>
    /// Centralized UI motion / micro-animation helpers.
    /// All animations are attached properties — set them in XAML to opt in:
    ///
    ///     <TextBlock ui:DxMotion.Enter="FadeUp" ui:DxMotion.Delay="80"/>
    ///     <Border ui:DxMotion.HoverLift="True"/>
    ///     <TextBlock ui:DxMotion.CountTo="{Binding ActiveProtectionCount}"/>
    ///
    /// To respect the user's system-wide "Animations" preference, all helpers
    /// short-circuit to instant-final-state when <see cref="Enabled"/> is false.
    /// </summary>
    public static class DxMotion
    {
        /// <summary>
        /// Global kill switch; initialized from the system animations preference.
        /// </summary>
        public static bool Enabled { get; set; } = SystemParameters.ClientAreaAnimation;

        // ---------- Enter (fade / slide) ----------
        public static readonly DependencyProperty EnterProperty =
            DependencyProperty.RegisterAttached("Enter", typeof(string), typeof(DxMotion),
                new PropertyMetadata(null, OnEnterChanged));

        /// <summary>
        /// Entrance delay in milliseconds, read only when the entrance actually starts, so it must
        /// be set alongside Enter; negative values are clamped to zero in PlayEnter.
        /// </summary>
        public static readonly DependencyProperty DelayProperty =
            DependencyProperty.RegisterAttached("Delay", typeof(double), typeof(DxMotion),
                new PropertyMetadata(0d));

        /// <summary>
        /// Per-element "entrance already run" marker shared by PlayEnter and the stagger helpers,
        /// so an element animates in once even if Enter is reassigned or the element is loaded
        /// again.
        /// </summary>
        private static readonly DependencyProperty PlayedProperty =
            DependencyProperty.RegisterAttached("Played", typeof(bool), typeof(DxMotion),
                new PropertyMetadata(false));

        public static void SetEnter(DependencyObject o, string v) => o.SetValue(EnterProperty, v);
        public static string GetEnter(DependencyObject o) => (string)o.GetValue(EnterProperty);
        public static void SetDelay(DependencyObject o, double v) => o.SetValue(DelayProperty, v);
        public static double GetDelay(DependencyObject o) => (double)o.GetValue(DelayProperty);

        /// <summary>
        /// Hides the element immediately so it cannot flash at full opacity before layout, then
        /// starts the entrance now if already loaded or on the first Loaded event otherwise.
        /// </summary>
        private static void OnEnterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is FrameworkElement fe)) return;
            var kind = e.NewValue as string;
            if (string.IsNullOrEmpty(kind)) return;
            // With motion disabled the element is forced visible and nothing animates, so no
            // transforms are created.
            if (!Enabled)
            {
                fe.Opacity = 1;
                return;
            }
            // This local value is what shows until the animation starts; once finished, the
            // opacity animation holds 1 on top of it.
            fe.Opacity = 0;
            if (fe.IsLoaded) PlayEnter(fe);
            else
            {
                // The handler variable is declared first so the lambda can refer to itself and
                // unsubscribe, making it run on the first Loaded only.
                RoutedEventHandler loaded = null;
                loaded = (s, _) =>
                {
                    fe.Loaded -= loaded;
                    PlayEnter(fe);
                };
                fe.Loaded += loaded;
            }
        }

        private static void PlayEnter(FrameworkElement fe)
        {
            // A repeat call, for example after the Enter value changes, just snaps the element
            // visible instead of replaying.
            if ((bool)fe.GetValue(PlayedProperty)) { fe.Opacity = 1; return; }
            fe.SetValue(PlayedProperty, true);

            // Names that match no case fall to the default branch, which is a plain fade like
            // "Fade".
            var kind = (GetEnter(fe) ?? "Fade");
            var delayMs = GetDelay(fe);
            // Example: Delay 80 gives an 80 ms BeginTime; Delay -50 is clamped to 0 and starts at
            // once.
            var begin = TimeSpan.FromMilliseconds(Math.Max(0, delayMs));

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var dur = TimeSpan.FromMilliseconds(360);

            // The fade runs 360 ms, while the movement cases below run 440 ms or 460 ms, so the
            // motion settles slightly after the element is fully opaque.
            var op = new DoubleAnimation(0, 1, new Duration(dur))
            {
                BeginTime = begin,
                EasingFunction = ease
            };

            switch (kind)
            {
                case "Fade":
                    fe.BeginAnimation(UIElement.OpacityProperty, op);
                    break;

                case "FadeUp":
                case "FadeDown":
                {
                    // Positive Y points down in WPF, so FadeUp starts 18 px below and rises into
                    // place, while FadeDown starts 18 px above.
                    var fromY = kind == "FadeUp" ? 18.0 : -18.0;
                    var tt = EnsureTranslate(fe);
                    var ty = new DoubleAnimation(fromY, 0, new Duration(TimeSpan.FromMilliseconds(440)))
                    {
                        BeginTime = begin,
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    };
                    fe.BeginAnimation(UIElement.OpacityProperty, op);
                    tt.BeginAnimation(TranslateTransform.YProperty, ty);
                    break;
                }

                case "SlideLeft":
                case "SlideRight":
                {
                    // SlideLeft starts 28 px to the right and moves left to its resting spot;
                    // SlideRight mirrors this from the left.
                    var fromX = kind == "SlideLeft" ? 28.0 : -28.0;
                    var tt = EnsureTranslate(fe);
                    var tx = new DoubleAnimation(fromX, 0, new Duration(TimeSpan.FromMilliseconds(440)))
                    {
                        BeginTime = begin,
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    };
                    fe.BeginAnimation(UIElement.OpacityProperty, op);
                    tt.BeginAnimation(TranslateTransform.XProperty, tx);
                    break;
                }

                case "ScaleIn":
                {
                    var st = EnsureScale(fe);
                    // BackEase with a small amplitude makes the scale overshoot a little past 1
                    // before settling, starting from 92% size.
                    var s = new DoubleAnimation(0.92, 1, new Duration(TimeSpan.FromMilliseconds(460)))
                    {
                        BeginTime = begin,
                        EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 }
                    };
                    fe.BeginAnimation(UIElement.OpacityProperty, op);
                    st.BeginAnimation(ScaleTransform.ScaleXProperty, s);
                    // Y gets a separate cloned animation instance, so X and Y run independently
                    // with the same values and timing.
                    st.BeginAnimation(ScaleTransform.ScaleYProperty, s.Clone());
                    break;
                }

                default:
                    fe.BeginAnimation(UIElement.OpacityProperty, op);
                    break;
            }
        }

        // ---------- Hover lift ----------
        public static readonly DependencyProperty HoverLiftProperty =
            DependencyProperty.RegisterAttached("HoverLift", typeof(bool), typeof(DxMotion),
                new PropertyMetadata(false, OnHoverLiftChanged));

        public static void SetHoverLift(DependencyObject o, bool v) => o.SetValue(HoverLiftProperty, v);
        public static bool GetHoverLift(DependencyObject o) => (bool)o.GetValue(HoverLiftProperty);

        /// <summary>
        /// The callback fires only when the value actually changes, so setting True twice does not
        /// attach the static handlers twice, and False removes exactly those delegates.
        /// </summary>
        private static void OnHoverLiftChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is FrameworkElement fe)) return;
            if ((bool)e.NewValue)
            {
                fe.MouseEnter += HoverLiftEnter;
                fe.MouseLeave += HoverLiftLeave;
            }
            else
            {
                fe.MouseEnter -= HoverLiftEnter;
                fe.MouseLeave -= HoverLiftLeave;
            }
        }

        private static void HoverLiftEnter(object sender, RoutedEventArgs e)
        {
            // Only the lift checks Enabled; the leave handler always animates back to 0, so an
            // element that was lifted before motion was turned off still returns to rest.
            if (!Enabled) return;
            if (!(sender is FrameworkElement fe)) return;
            var tt = EnsureTranslate(fe);
            // With only a To value the animation starts from the current animated Y, so a quick
            // enter/leave/enter continues smoothly. It also replaces any running entrance Y
            // animation on the shared transform.
            tt.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(-4, new Duration(TimeSpan.FromMilliseconds(180)))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }

        private static void HoverLiftLeave(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement fe)) return;
            var tt = EnsureTranslate(fe);
            tt.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, new Duration(TimeSpan.FromMilliseconds(220)))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } });
        }

        // ---------- Number ticker / CountTo ----------
        public static readonly DependencyProperty CountToProperty =
            DependencyProperty.RegisterAttached("CountTo", typeof(double), typeof(DxMotion),
                new PropertyMetadata(double.NaN, OnCountToChanged));

        /// <summary>
        /// Standard .NET numeric format string applied to the ticking value; an invalid one is
        /// handled by the fallback in OnCountValueChanged.
        /// </summary>
        public static readonly DependencyProperty CountFormatProperty =
            DependencyProperty.RegisterAttached("CountFormat", typeof(string), typeof(DxMotion),
                new PropertyMetadata("N0"));

        /// <summary>
        /// Count animation length in milliseconds; values at or below zero become 1 ms.
        /// </summary>
        public static readonly DependencyProperty CountDurationProperty =
            DependencyProperty.RegisterAttached("CountDuration", typeof(double), typeof(DxMotion),
                new PropertyMetadata(900.0));

        /// <summary>
        /// Private animated number that drives the ticker; every change to it, animated or set
        /// directly, is formatted into the TextBlock's Text.
        /// </summary>
        private static readonly DependencyProperty CountValueProperty =
            DependencyProperty.RegisterAttached("CountValue", typeof(double), typeof(DxMotion),
                new PropertyMetadata(double.NaN, OnCountValueChanged));

        public static void SetCountTo(DependencyObject o, double v) => o.SetValue(CountToProperty, v);
        public static double GetCountTo(DependencyObject o) => (double)o.GetValue(CountToProperty);
        public static void SetCountFormat(DependencyObject o, string v) => o.SetValue(CountFormatProperty, v);
        public static string GetCountFormat(DependencyObject o) => (string)o.GetValue(CountFormatProperty);
        public static void SetCountDuration(DependencyObject o, double v) => o.SetValue(CountDurationProperty, v);
        public static double GetCountDuration(DependencyObject o) => (double)o.GetValue(CountDurationProperty);

        /// <summary>
        /// Only TextBlocks are supported. NaN is the unset default, so clearing the binding does
        /// nothing. Each new target restarts the count from 0, for example 0 → 42 over 900 ms.
        /// </summary>
        private static void OnCountToChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is TextBlock tb)) return;
            var target = (double)e.NewValue;
            if (double.IsNaN(target)) return;

            if (!Enabled)
            {
                // Setting the value directly still goes through OnCountValueChanged, so the final
                // text is written once without animation.
                tb.SetValue(CountValueProperty, target);
                return;
            }

            Action run = () =>
            {
                var duration = GetCountDuration(tb);
                // Duration is read when the animation starts rather than when the target changes,
                // so it must be set before the element loads or before the next target arrives.
                var anim = new DoubleAnimation(0, target, new Duration(TimeSpan.FromMilliseconds(Math.Max(1, duration))))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                tb.BeginAnimation(CountValueProperty, anim);
            };

            if (tb.IsLoaded) run();
            else
            {
                RoutedEventHandler loaded = null;
                loaded = (s, _) => { tb.Loaded -= loaded; run(); };
                tb.Loaded += loaded;
            }
        }

        /// <summary>
        /// Runs on every animation tick, so the text updates continuously. Example: 1234.6 with
        /// "N0" renders as "1,235" in an en-US culture.
        /// </summary>
        private static void OnCountValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is TextBlock tb)) return;
            var v = (double)e.NewValue;
            var fmt = GetCountFormat(tb) ?? "N0";
            // A bad format string throws FormatException, and the catch then shows the value
            // rounded to a whole number in the current culture.
            try { tb.Text = v.ToString(fmt, CultureInfo.CurrentCulture); }
            catch { tb.Text = Math.Round(v).ToString(CultureInfo.CurrentCulture); }
        }

        // ---------- Pulse border (subtle accent glow) ----------
        public static readonly DependencyProperty PulseGlowProperty =
            DependencyProperty.RegisterAttached("PulseGlow", typeof(bool), typeof(DxMotion),
                new PropertyMetadata(false, OnPulseGlowChanged));

        public static void SetPulseGlow(DependencyObject o, bool v) => o.SetValue(PulseGlowProperty, v);
        public static bool GetPulseGlow(DependencyObject o) => (bool)o.GetValue(PulseGlowProperty);

        /// <summary>
        /// Holds the running glow storyboard so StopPulseGlow can find and stop the same instance
        /// later.
        /// </summary>
        private static readonly DependencyProperty PulseGlowStoryboardProperty =
            DependencyProperty.RegisterAttached("PulseGlowStoryboard", typeof(Storyboard), typeof(DxMotion),
                new PropertyMetadata(null));

        /// <summary>
        /// True starts the glow once the element is loaded; False stops whatever storyboard was
        /// stored, if any.
        /// </summary>
        private static void OnPulseGlowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is FrameworkElement fe)) return;
            if ((bool)e.NewValue)
            {
                if (fe.IsLoaded) StartPulseGlow(fe);
                else
                {
                    RoutedEventHandler loaded = null;
                    loaded = (s, _) =>
                    {
                        fe.Loaded -= loaded;
                        StartPulseGlow(fe);
                    };
                    fe.Loaded += loaded;
                }
            }
            else StopPulseGlow(fe);
        }

        /// <summary>
        /// The glow only animates an existing DropShadowEffect; an element without one, or with a
        /// different effect, is left unchanged.
        /// </summary>
        private static void StartPulseGlow(FrameworkElement fe)
        {
            if (!Enabled) return;
            if (!(fe.Effect is DropShadowEffect shadow)) return;

            // Effects coming from styles or resources are often frozen and cannot be animated. A
            // copy with the same settings replaces the effect on this element only, leaving the
            // shared resource untouched.
            if (shadow.IsFrozen)
            {
                var fresh = new DropShadowEffect
                {
                    Color = shadow.Color,
                    BlurRadius = shadow.BlurRadius,
                    ShadowDepth = shadow.ShadowDepth,
                    Direction = shadow.Direction,
                    Opacity = shadow.Opacity,
                    RenderingBias = shadow.RenderingBias
                };
                fe.Effect = fresh;
                shadow = fresh;
            }

            // Opacity swings 0.4 → 1.0 → 0.4 in 2.2 s cycles, forever, until StopPulseGlow is
            // called.
            var anim = new DoubleAnimation
            {
                From = 0.4,
                To = 1.0,
                Duration = new Duration(TimeSpan.FromSeconds(1.1)),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            var sb = new Storyboard();
            Storyboard.SetTarget(anim, fe);
            Storyboard.SetTargetProperty(anim, new PropertyPath("Effect.(DropShadowEffect.Opacity)"));
            sb.Children.Add(anim);
            // The storyboard must be begun as controllable for the later Stop(fe) call to affect
            // it.
            sb.Begin(fe, isControllable: true);
            fe.SetValue(PulseGlowStoryboardProperty, sb);
        }

        /// <summary>
        /// When no storyboard is stored this does nothing. Stopping removes the animation, so the
        /// shadow opacity returns to the effect's own base value.
        /// </summary>
        private static void StopPulseGlow(FrameworkElement fe)
        {
            if (fe.GetValue(PulseGlowStoryboardProperty) is Storyboard sb)
            {
                try { sb.Stop(fe); } catch { /* ignore */ }
                fe.ClearValue(PulseGlowStoryboardProperty);
            }
        }

        // ---------- Staggered children entrance ----------
        public static readonly DependencyProperty StaggerChildrenProperty =
            DependencyProperty.RegisterAttached("StaggerChildren", typeof(double), typeof(DxMotion),
                new PropertyMetadata(0.0, OnStaggerChildrenChanged));

        public static void SetStaggerChildren(DependencyObject o, double v) => o.SetValue(StaggerChildrenProperty, v);
        public static double GetStaggerChildren(DependencyObject o) => (double)o.GetValue(StaggerChildrenProperty);

        /// <summary>
        /// The value is the delay between consecutive children in milliseconds; zero or negative
        /// values and disabled motion leave children untouched.
        /// </summary>
        private static void OnStaggerChildrenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is FrameworkElement fe)) return;
            if ((double)e.NewValue <= 0) return;
            if (!Enabled) return;

            if (fe.IsLoaded) ApplyStaggerToItemsControlOrPanel();
            else { RoutedEventHandler loaded = null;
                loaded = (s, _) =>
                {
                    fe.Loaded -= loaded;
                    ApplyStaggerToItemsControlOrPanel();
                };
                fe.Loaded += loaded;
            }

            // ItemsControls are handled through their generated containers, and Panels through
            // their direct Children; any other element type is ignored.
            void ApplyStaggerToItemsControlOrPanel()
            {
                if (fe is ItemsControl ic)
                {
                    ApplyStaggerToItemsControl(ic, (double)e.NewValue);
                    // Containers created later, for example by scrolling or item changes, are
                    // staggered when generation completes. The Played flag keeps already-animated
                    // containers from replaying, and the current StaggerChildren value is read at
                    // that moment.
                    ic.ItemContainerGenerator.StatusChanged += (_, __) =>
                    {
                        if (ic.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                        {
                            ApplyStaggerToItemsControl(ic, GetStaggerChildren(ic));
                        }
                    };
                }
                else if (fe is Panel panel)
                {
                    ApplyStaggerToPanel(panel, (double)e.NewValue);
                }
            }
        }

        private static void ApplyStaggerToItemsControl(ItemsControl ic, double staggerMs)
        {
            // Count comes from the items, not from realized containers, so the cap below is
            // computed over all items.
            var count = ic.Items.Count;
            if (count == 0) return;
            var totalCap = 800;
            // The spacing is capped so the last child starts within 800 ms. Example: 60 ms with 20
            // items gives 800/20 = 40 ms, and the last starts at 760 ms. With 5 items the cap is
            // 160, so 60 ms is kept and the last starts at 240 ms.
            var actualStagger = Math.Min(staggerMs, count > 0 ? totalCap / (double)Math.Max(1, count) : staggerMs);

            for (int i = 0; i < count; i++)
            {
                // Items whose container has not been generated (for example when virtualized)
                // return null here and are skipped for now.
                if (!(ic.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement container))
                    continue;
                if ((bool)container.GetValue(PlayedProperty)) continue;
                container.SetValue(PlayedProperty, true);
                StaggerOneChild(container, i, actualStagger);
            }
        }

        private static void ApplyStaggerToPanel(Panel p, double staggerMs)
        {
            var count = p.Children.Count;
            if (count == 0) return;
            var totalCap = 800;
            // The same 800 ms cap as for ItemsControls, applied to the panel's direct children.
            var actualStagger = Math.Min(staggerMs, count > 0 ? totalCap / (double)Math.Max(1, count) : staggerMs);
            for (int i = 0; i < count; i++)
            {
                if (!(p.Children[i] is FrameworkElement child)) continue;
                if ((bool)child.GetValue(PlayedProperty)) continue;
                child.SetValue(PlayedProperty, true);
                StaggerOneChild(child, i, actualStagger);
            }
        }

        /// <summary>
        /// Child i starts at i × staggerMs. The starting state, hidden and 12 px down, is set as
        /// local values first, so children waiting for their BeginTime stay hidden.
        /// </summary>
        private static void StaggerOneChild(FrameworkElement child, int index, double staggerMs)
        {
            var delay = index * staggerMs;
            child.Opacity = 0;
            var tt = EnsureTranslate(child);
            tt.Y = 12;
            var begin = TimeSpan.FromMilliseconds(delay);

            // The fade runs 320 ms and the rise 360 ms, both from the same start time.
            var op = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(320)))
            {
                BeginTime = begin,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            var ty = new DoubleAnimation(12, 0, new Duration(TimeSpan.FromMilliseconds(360)))
            {
                BeginTime = begin,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            child.BeginAnimation(UIElement.OpacityProperty, op);
            tt.BeginAnimation(TranslateTransform.YProperty, ty);
        }

        // ---------- Width fill animation ----------
        public static readonly DependencyProperty FillToProperty =
            DependencyProperty.RegisterAttached("FillTo", typeof(double), typeof(DxMotion),
                new PropertyMetadata(double.NaN, OnFillToChanged));

        public static readonly DependencyProperty FillFromActualWidthProperty =
            DependencyProperty.RegisterAttached("FillFromActualWidth", typeof(bool), typeof(DxMotion),
                new PropertyMetadata(false));

        public static void SetFillTo(DependencyObject o, double v) => o.SetValue(FillToProperty, v);
        public static double GetFillTo(DependencyObject o) => (double)o.GetValue(FillToProperty);
        public static void SetFillFromActualWidth(DependencyObject o, bool v) => o.SetValue(FillFromActualWidthProperty, v);
        public static bool GetFillFromActualWidth(DependencyObject o) => (bool)o.GetValue(FillFromActualWidthProperty);

        /// <summary>
        /// The target must be a positive number; NaN (unset), zero or negative values are ignored.
        /// With motion disabled the width is set directly.
        /// </summary>
        private static void OnFillToChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is FrameworkElement fe)) return;
            var to = (double)e.NewValue;
            if (double.IsNaN(to) || to <= 0) return;

            if (!Enabled) { fe.Width = to; return; }

            if (fe.IsLoaded)
                AnimateFill();
            else
            {
                RoutedEventHandler loaded = null;
                loaded = (s, _) => { fe.Loaded -= loaded; AnimateFill(); };
                fe.Loaded += loaded;
            }

            // When FillFromActualWidth is true the bar grows to its parent's current ActualWidth,
            // and FillTo then only needs to be positive. Example: a 300 px wide parent gives 0 →
            // 300 px.
            void AnimateFill()
            {
                double actual;
                if (GetFillFromActualWidth(fe))
                {
                    actual = fe.Parent is FrameworkElement p ? p.ActualWidth : (double)to;
                }
                else actual = (double)to;

                // A parent with no measured width yet (0) falls back to the FillTo value.
                if (actual <= 0) actual = (double)to;

                // Each fill starts from width 0, so a new FillTo value regrows the bar from empty
                // rather than from its current width.
                var anim = new DoubleAnimation(0, actual, new Duration(TimeSpan.FromMilliseconds(700)))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                fe.BeginAnimation(FrameworkElement.WidthProperty, anim);
            }
        }

        // ---------- helpers ----------
        private static TranslateTransform EnsureTranslate(FrameworkElement fe)
        {
            // Returns an animatable TranslateTransform while keeping any existing transforms. A
            // frozen transform (commonly shared from a style) cannot be animated, so it is
            // replaced on this element by an unfrozen clone.
            if (fe.RenderTransform is TranslateTransform t)
            {
                if (!t.IsFrozen) return t;
                var thawed = t.Clone();
                fe.RenderTransform = thawed;
                return thawed;
            }
            if (fe.RenderTransform is TransformGroup g)
            {
                // A frozen group is cloned as a whole and swapped in, because a frozen group's
                // children cannot be replaced or added to.
                var clone = g.IsFrozen ? g.Clone() : g;
                if (g.IsFrozen) fe.RenderTransform = clone;
                for (int i = 0; i < clone.Children.Count; i++)
                    if (clone.Children[i] is TranslateTransform tt)
                    {
                        if (!tt.IsFrozen) return tt;
                        var thawedChild = tt.Clone();
                        clone.Children[i] = thawedChild;
                        return thawedChild;
                    }
                // The group has no translate yet, so one is appended after the existing
                // transforms.
                var tt2 = new TranslateTransform();
                clone.Children.Add(tt2);
                return tt2;
            }
            var newT = new TranslateTransform();
            // Only the shared Transform.Identity instance counts as "no transform". Any other
            // transform is wrapped into a group with the new translate after it, so both still
            // apply.
            if (fe.RenderTransform is Transform prev && prev != Transform.Identity)
            {
                var grp = new TransformGroup();
                grp.Children.Add(prev.IsFrozen ? prev.Clone() : prev);
                grp.Children.Add(newT);
                fe.RenderTransform = grp;
            }
            else
                fe.RenderTransform = newT;
            return newT;
        }

        /// <summary>
        /// Same lookup, thaw and wrap rules as EnsureTranslate, but for scaling.
        /// </summary>
        private static ScaleTransform EnsureScale(FrameworkElement fe)
        {
            // The origin is forced to the center so ScaleIn grows from the middle; this overrides
            // any origin set on the element.
            fe.RenderTransformOrigin = new Point(0.5, 0.5);
            if (fe.RenderTransform is ScaleTransform s)
            {
                if (!s.IsFrozen) return s;
                var thawed = s.Clone();
                fe.RenderTransform = thawed;
                return thawed;
            }
            if (fe.RenderTransform is TransformGroup g)
            {
                var clone = g.IsFrozen ? g.Clone() : g;
                if (g.IsFrozen) fe.RenderTransform = clone;
                for (int i = 0; i < clone.Children.Count; i++)
                    if (clone.Children[i] is ScaleTransform ss)
                    {
                        if (!ss.IsFrozen) return ss;
                        var thawedChild = ss.Clone();
                        clone.Children[i] = thawedChild;
                        return thawedChild;
                    }
                var newS = new ScaleTransform(1, 1);
                clone.Children.Add(newS);
                return newS;
            }
            var newScale = new ScaleTransform(1, 1);
            if (fe.RenderTransform is Transform prev && prev != Transform.Identity)
            {
                var grp = new TransformGroup();
                grp.Children.Add(prev.IsFrozen ? prev.Clone() : prev);
                grp.Children.Add(newScale);
                fe.RenderTransform = grp;
            }
            else
                fe.RenderTransform = newScale;
            return newScale;
        }
    }
}
