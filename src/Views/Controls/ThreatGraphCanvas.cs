/*
 * Draws the nodes from DefenseGraph.Snapshot as a force-directed bubble graph that users can drag
 * with the mouse or move with the arrow keys. Each node key maps to one NodeView in _views, which
 * holds a position, a velocity and four child elements. SyncFromGraph reconciles that map with a
 * fresh snapshot every two seconds, and the SignalAdded and Escalated events update it in between,
 * marshalled onto the dispatcher. A 33 ms timer runs the physics step, and ApplyLayout then moves
 * the elements to each view's coordinates. Subscriptions and timers start in the Loaded handler
 * and stop in the Unloaded handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Quarivio.Core;
using Quarivio.Themes;

namespace Quarivio.Views.Controls
{
    public class ThreatGraphCanvas : Canvas
    {
        /// <summary>
        /// One view per node key. The comparer ignores case, so keys that differ only in letter
        /// case share a single view and its visuals.
        /// </summary>
        private readonly Dictionary<string, NodeView> _views = new Dictionary<string, NodeView>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// _tick drives the physics step and _refreshTimer drives the periodic resync. Both tick on
        /// the UI dispatcher, which is why they can touch _views without a lock.
        /// </summary>
        private readonly DispatcherTimer _tick;
        private readonly DispatcherTimer _refreshTimer;
        private readonly Random _rng = new Random();
        /// <summary>
        /// Drag state: the node being dragged and the offset from its centre to the press point, so
        /// the node does not jump to the cursor when a drag starts.
        /// </summary>
        private NodeView _dragging;
        private Point _dragStart;
        private Vector _dragOffset;
        /// <summary>
        /// These keep the exact delegates added in OnLoaded so that OnUnloaded can remove them; a
        /// newly written lambda would not match.
        /// </summary>
        private EventHandler<DefenseNode> _signalHandler;
        private EventHandler<DefenseEscalation> _escHandler;

        /// <summary>
        /// MaxNodes limits both the snapshot window and the number of views kept after live
        /// signals. The other constants tune the physics: inverse-square repulsion, a spring toward
        /// the centre with rest length SpringRest, per-tick damping and a speed limit, and a margin
        /// that keeps centres away from the edges.
        /// </summary>
        private const int MaxNodes = 60;
        private const double Repel = 5800;
        private const double SpringRest = 110;
        private const double SpringK = 0.018;
        private const double Damping = 0.85;
        private const double MaxSpeed = 6.0;
        private const double GraphMargin = 40;

        public ThreatGraphCanvas()
        {
            ClipToBounds = true;
            Background = ResolveBrush("DxGraphBg", "#0B1426");

            // 33 ms gives about 30 physics steps per second.
            _tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            _tick.Tick += OnTick;

            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // Nodes that drop out of the graph disappear only through this resync or through
            // EnforceCap, because the events never remove a view.
            _refreshTimer.Tick += (s, e) => SyncFromGraph();

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Graph events go through BeginInvoke so that every change to _views and to the
                // visual tree runs on this control's dispatcher thread.
                _signalHandler = (s, n) => Dispatcher.BeginInvoke(new Action(() => OnSignalAdded(n)));
                _escHandler = (s, esc) => Dispatcher.BeginInvoke(new Action(() => OnEscalation(esc)));
                DefenseGraph.SignalAdded += _signalHandler;
                DefenseGraph.Escalated += _escHandler;
                // Removing the handler before adding it keeps a single theme subscription even if
                // Loaded fires more than once.
                DxTheme.ThemeChanged -= OnThemeChanged;
                DxTheme.ThemeChanged += OnThemeChanged;
                SyncFromGraph();
                // Physics runs only when motion is enabled. Otherwise nodes stay where creation,
                // dragging or the arrow keys put them.
                if (DxMotion.Enabled) _tick.Start(); else _tick.Stop();
                _refreshTimer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Each step is guarded on its own, so one failure does not leave a timer running or a
        /// static event still holding this control.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            try { _tick.Stop(); } catch { }
            try { _refreshTimer.Stop(); } catch { }
            try { if (_signalHandler != null) DefenseGraph.SignalAdded -= _signalHandler; } catch { }
            try { if (_escHandler != null) DefenseGraph.Escalated -= _escHandler; } catch { }
            try { DxTheme.ThemeChanged -= OnThemeChanged; } catch { }
            _signalHandler = null;
            _escHandler = null;
        }

        /// <summary>
        /// Tries the application resource first, then parses the fallback hex, and uses black if
        /// both fail, so callers always get a brush.
        /// </summary>
        private static Brush ResolveBrush(string key, string fallbackHex)
        {
            try
            {
                var b = Application.Current?.Resources[key] as Brush;
                if (b != null) return b;
            }
            catch { }
            try
            {
                return (Brush)new BrushConverter().ConvertFromString(fallbackHex);
            }
            catch
            {
                return Brushes.Black;
            }
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            // The background is re-resolved from the current resources, queued so that it runs on
            // this control's thread.
            try { Dispatcher.BeginInvoke(new Action(() => { Background = ResolveBrush("DxGraphBg", "#0B1426"); })); } catch { }
        }

        // ------------------------------ sync ------------------------------

        public void SyncFromGraph()
        {
            try
            {
                // Reconciles _views with the first MaxNodes snapshot entries. Existing views are
                // updated in place and keep their positions, new keys are placed on the spiral by
                // their snapshot index, and every key outside the window loses its view. An
                // exception leaves the views as far as the pass got.
                var snap = DefenseGraph.Snapshot();
                var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var slot = 0;
                foreach (var n in snap.Take(MaxNodes))
                {
                    keep.Add(n.Key);
                    NodeView nv;
                    if (_views.TryGetValue(n.Key, out nv))
                    {
                        nv.Update(n);
                    }
                    else
                    {
                        nv = CreateNode(n, slot);
                        _views[n.Key] = nv;
                        AddVisuals(nv);
                    }
                    slot++;
                }
                // ToList copies the stale keys first, because removing entries from the dictionary
                // while enumerating its Keys would throw.
                foreach (var k in _views.Keys.Where(k => !keep.Contains(k)).ToList())
                {
                    RemoveVisuals(_views[k]);
                    _views.Remove(k);
                }
            }
            catch { }
        }

        /// <summary>
        /// Null nodes are ignored. An existing view is updated and pulsed; otherwise a new view is
        /// placed by the current view count. The view count is then trimmed back to MaxNodes.
        /// </summary>
        private void OnSignalAdded(DefenseNode n)
        {
            if (n == null) return;
            try
            {
                NodeView nv;
                if (_views.TryGetValue(n.Key, out nv))
                {
                    nv.Update(n);
                    nv.Pulse();
                }
                else
                {
                    nv = CreateNode(n, _views.Count);
                    _views[n.Key] = nv;
                    AddVisuals(nv);
                    nv.Pulse();
                }
                // A live signal can push the count past MaxNodes between resyncs, so the views
                // with the oldest LastSeen are dropped here.
                EnforceCap();
            }
            catch { }
        }

        private void OnEscalation(DefenseEscalation esc)
        {
            // An escalation for a key with no view is ignored; the node shows up once a later
            // signal or resync creates a view for it.
            if (esc?.Node == null) return;
            try
            {
                NodeView nv;
                if (_views.TryGetValue(esc.Node.Key, out nv))
                {
                    nv.Escalated = true;
                    nv.Update(esc.Node);
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes the view with the earliest LastSeen, one at a time, until at most MaxNodes
        /// remain.
        /// </summary>
        private void EnforceCap()
        {
            while (_views.Count > MaxNodes)
            {
                var oldest = _views.Values.OrderBy(v => v.LastSeen).FirstOrDefault();
                if (oldest == null) break;
                RemoveVisuals(oldest);
                _views.Remove(oldest.Key);
            }
        }

        private NodeView CreateNode(DefenseNode n, int slot)
        {
            // Uses a 600x400 fallback while the canvas is still unsized. Example: slot 5 gets
            // angle 3.0 plus up to 0.5 of jitter and ring 70, so on the fallback size it starts
            // roughly 70 px left of (300, 200). Each later slot starts farther out.
            var w = ActualWidth > 100 ? ActualWidth : 600;
            var h = ActualHeight > 100 ? ActualHeight : 400;
            var angle = slot * 0.6 + _rng.NextDouble() * 0.5;
            var ring = 40 + slot * 6;
            var x = w / 2 + Math.Cos(angle) * ring;
            var y = h / 2 + Math.Sin(angle) * ring;
            var nv = new NodeView { Key = n.Key, X = x, Y = y, Vx = 0, Vy = 0, LastSeen = n.LastSeen };
            nv.Update(n);
            return nv;
        }

        private void AddVisuals(NodeView nv)
        {
            // The glow ring is 18 px wider than the circle, 9 px on each side, and its red shadow
            // starts with zero opacity. ApplyLayout fades it in for escalated nodes.
            nv.GlowRing = new Ellipse
            {
                Width = nv.Radius * 2 + 18, Height = nv.Radius * 2 + 18,
                Stroke = Brushes.Transparent, StrokeThickness = 0,
                Fill = Brushes.Transparent,
                IsHitTestVisible = false,
                Effect = new DropShadowEffect { Color = Colors.Red, BlurRadius = 24, ShadowDepth = 0, Opacity = 0 }
            };
            nv.Circle = new Ellipse
            {
                Width = nv.Radius * 2, Height = nv.Radius * 2,
                Fill = nv.Brush, Stroke = nv.StrokeBrush, StrokeThickness = 1.5,
                Cursor = Cursors.Hand,
                Focusable = true,
                ToolTip = nv.TooltipText
            };
            // Each circle is a tab stop with an automation name and help text, so keyboard and
            // screen-reader users can reach nodes and move them.
            KeyboardNavigation.SetIsTabStop(nv.Circle, true);
            nv.Circle.SetResourceReference(FrameworkElement.FocusVisualStyleProperty, "DxKeyboardFocusVisual");
            AutomationProperties.SetName(nv.Circle, nv.AccessibleName);
            AutomationProperties.SetHelpText(nv.Circle, nv.TooltipText);
            nv.Label = new TextBlock
            {
                Text = nv.LabelText,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 10, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)new BrushConverter().ConvertFromString("#EEF2FF"),
                IsHitTestVisible = false
            };
            nv.Sub = new TextBlock
            {
                Text = nv.SubText,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 9,
                Foreground = (Brush)new BrushConverter().ConvertFromString("#A6B4D6"),
                IsHitTestVisible = false
            };
            // Pressing a circle starts a drag. The canvas captures the mouse, so move and release
            // events keep arriving even after the pointer leaves the circle or the canvas.
            nv.Circle.MouseLeftButtonDown += (s, e) =>
            {
                _dragging = nv;
                _dragStart = e.GetPosition(this);
                _dragOffset = new Vector(_dragStart.X - nv.X, _dragStart.Y - nv.Y);
                CaptureMouse();
            };
            nv.Circle.MouseEnter += (s, e) => { nv.Circle.ToolTip = nv.TooltipText; };
            nv.Circle.GotKeyboardFocus += (s, e) => nv.Circle.StrokeThickness = 3;
            nv.Circle.LostKeyboardFocus += (s, e) => nv.Circle.StrokeThickness = 1.5;
            // Arrow keys nudge the node 8 px and lay it out at once; other keys fall through
            // unhandled. When physics is running, forces keep acting on the node afterwards.
            nv.Circle.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Left) nv.X -= 8;
                else if (e.Key == Key.Right) nv.X += 8;
                else if (e.Key == Key.Up) nv.Y -= 8;
                else if (e.Key == Key.Down) nv.Y += 8;
                else return;
                ApplyLayout(nv);
                e.Handled = true;
            };
            // The elements are added in drawing order: ring underneath, then the circle, then both
            // texts on top. Only the circle is hit-testable.
            Children.Add(nv.GlowRing);
            Children.Add(nv.Circle);
            Children.Add(nv.Label);
            Children.Add(nv.Sub);
            ApplyLayout(nv);
        }

        /// <summary>
        /// Each removal is guarded separately, so one failure does not stop the remaining elements
        /// from being removed.
        /// </summary>
        private void RemoveVisuals(NodeView nv)
        {
            try { Children.Remove(nv.GlowRing); } catch { }
            try { Children.Remove(nv.Circle); } catch { }
            try { Children.Remove(nv.Label); } catch { }
            try { Children.Remove(nv.Sub); } catch { }
        }

        // ------------------------------ drag ------------------------------

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging == null) return;
            var p = e.GetPosition(this);
            // The node follows the pointer minus the grab offset. Its velocity is zeroed so the
            // physics step does not fling it when released.
            _dragging.X = p.X - _dragOffset.X;
            _dragging.Y = p.Y - _dragOffset.Y;
            _dragging.Vx = 0; _dragging.Vy = 0;
            ApplyLayout(_dragging);
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            // A release of any mouse button ends the drag and gives back the capture.
            if (_dragging != null) { _dragging = null; ReleaseMouseCapture(); }
        }

        // ------------------------------ physics ------------------------------

        private void OnTick(object sender, EventArgs e)
        {
            // When motion is switched off, the timer stops after one last layout pass, and only
            // the next Loaded starts it again.
            if (!DxMotion.Enabled)
            {
                _tick.Stop();
                foreach (var nv in _views.Values) ApplyLayout(nv);
                return;
            }

            try
            {
                var w = ActualWidth;
                var h = ActualHeight;
                // The step is skipped while the canvas is collapsed or unmeasured; otherwise the
                // edge clamps would throw every node to invalid coordinates.
                if (w < 10 || h < 10) return;

                // Positions are updated in place, so nodes later in the list already feel the new
                // positions of earlier ones within the same tick.
                var nodes = _views.Values.ToList();
                for (var i = 0; i < nodes.Count; i++)
                {
                    var a = nodes[i];
                    // The dragged node does not move here, but it still repels the other nodes
                    // through their inner loops.
                    if (a == _dragging) continue;
                    double fx = 0, fy = 0;
                    for (var j = 0; j < nodes.Count; j++)
                    {
                        if (i == j) continue;
                        var b = nodes[j];
                        var dx = a.X - b.X;
                        var dy = a.Y - b.Y;
                        // The +1 keeps the force finite when two nodes share a position. Example:
                        // nodes 50 px apart give d2 = 2501 and a push of about 2.3; at 10 px apart
                        // the push is about 57.
                        var d2 = dx * dx + dy * dy + 1;
                        var d = Math.Sqrt(d2);
                        var rep = Repel / d2;
                        fx += dx / d * rep;
                        fy += dy / d * rep;
                    }
                    var cx = w / 2 - a.X;
                    var cy = h / 2 - a.Y;
                    var dist = Math.Sqrt(cx * cx + cy * cy) + 1;
                    // Beyond SpringRest the spring pulls a node inward, and inside it the spring
                    // pushes outward. Example: at a distance of 210 the pull is 0.018 × 100 = 1.8.
                    var spring = SpringK * (dist - SpringRest);
                    fx += cx / dist * spring;
                    fy += cy / dist * spring;
                    // Force is scaled by 0.012 into velocity, then damped by 0.85 each tick, so
                    // motion dies out once the forces balance.
                    a.Vx = (a.Vx + fx * 0.012) * Damping;
                    a.Vy = (a.Vy + fy * 0.012) * Damping;
                    var sp = Math.Sqrt(a.Vx * a.Vx + a.Vy * a.Vy);
                    // The velocity is rescaled to at most 6 px per tick, keeping its direction.
                    if (sp > MaxSpeed) { a.Vx *= MaxSpeed / sp; a.Vy *= MaxSpeed / sp; }
                    a.X += a.Vx;
                    a.Y += a.Vy;
                    // Centres are clamped inside a 40 px margin on every side.
                    if (a.X < GraphMargin) a.X = GraphMargin;
                    if (a.Y < GraphMargin) a.Y = GraphMargin;
                    if (a.X > w - GraphMargin) a.X = w - GraphMargin;
                    if (a.Y > h - GraphMargin) a.Y = h - GraphMargin;
                }

                foreach (var nv in nodes) ApplyLayout(nv);
            }
            catch { }
        }

        /// <summary>
        /// A change to X, Y, Radius or escalation reaches the screen only when this runs.
        /// </summary>
        private void ApplyLayout(NodeView nv)
        {
            if (nv.Circle == null) return;
            var r = nv.Radius;
            // Canvas positions are top-left corners, so each shape is offset by its half-size.
            // Both texts start 30 px left of centre and sit 4 and 18 px below the circle.
            Canvas.SetLeft(nv.GlowRing, nv.X - r - 9);
            Canvas.SetTop(nv.GlowRing, nv.Y - r - 9);
            Canvas.SetLeft(nv.Circle, nv.X - r);
            Canvas.SetTop(nv.Circle, nv.Y - r);
            Canvas.SetLeft(nv.Label, nv.X - 30);
            Canvas.SetTop(nv.Label, nv.Y + r + 4);
            Canvas.SetLeft(nv.Sub, nv.X - 30);
            Canvas.SetTop(nv.Sub, nv.Y + r + 18);
            nv.Circle.Width = r * 2;
            nv.Circle.Height = r * 2;
            nv.GlowRing.Width = r * 2 + 18;
            nv.GlowRing.Height = r * 2 + 18;
            if (nv.Escalated)
            {
                var eff = nv.GlowRing.Effect as DropShadowEffect;
                // The glow rises 0.05 per layout call and stops at about 0.9 after some 18 calls,
                // roughly 0.6 s at the tick rate. Without ticks or drags it stays where it
                // stopped.
                if (eff != null && eff.Opacity < 0.9) eff.Opacity = Math.Min(1.0, eff.Opacity + 0.05);
            }
        }

        /// <summary>
        /// Mutable per-node state: the physics position and velocity, display values taken from the
        /// last DefenseNode, and the elements that draw the node.
        /// </summary>
        private class NodeView
        {
            public string Key;
            public double X, Y, Vx, Vy;
            public double Radius;
            public Brush Brush;
            public Brush StrokeBrush;
            public string LabelText;
            public string SubText;
            public string TooltipText;
            public string AccessibleName;
            public bool Escalated;
            public DateTime LastSeen;
            public Ellipse Circle;
            public Ellipse GlowRing;
            public TextBlock Label;
            public TextBlock Sub;

            public void Update(DefenseNode n)
            {
                // Recomputes every display value and pushes it into whichever elements already
                // exist, so it works both before AddVisuals and on every later change.
                if (n == null) return;
                LastSeen = n.LastSeen;
                int sigs;
                // The count is read under a lock on the signal list itself.
                lock (n.Signals) { sigs = n.Signals.Count; }
                // The radius grows 1.4 px per signal from 11 and is capped at 22. Example: 5
                // signals give 18, and 8 or more give 22.
                Radius = Math.Max(11, Math.Min(22, 11 + sigs * 1.4));
                Escalated = n.Escalated;
                string kind;
                // The first identifier present, in the order hash, process id, remote IP, sets the
                // kind and its colours; subject is the fallback.
                if (!string.IsNullOrEmpty(n.Hash))
                {
                    kind = "hash";
                    Brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7C4DFF"));
                    StrokeBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A07CFF"));
                }
                else if (n.ProcessId > 0)
                {
                    kind = "pid";
                    Brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4DD0E1"));
                    StrokeBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9DECF9"));
                }
                else if (!string.IsNullOrEmpty(n.RemoteIp))
                {
                    kind = "ip";
                    Brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFAB40"));
                    StrokeBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC890"));
                }
                else
                {
                    kind = "subj";
                    Brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5A6B8A"));
                    StrokeBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A6B4D6"));
                }
                // Escalation overrides only the stroke, so the fill still shows the kind.
                if (Escalated)
                {
                    StrokeBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF5252"));
                }
                // The subject, or the kind name when the subject is null, is flattened first. The
                // label then keeps at most 14 characters plus an ellipsis.
                var safeSubject = SafeText(n.Subject ?? kind, 256);
                LabelText = safeSubject;
                if (LabelText.Length > 14) LabelText = LabelText.Substring(0, 14) + "...";
                SubText = sigs + " signals" + (Escalated ? " *" : "");
                AccessibleName = safeSubject + ", " + sigs + " evidence signals" + (Escalated ? ", escalated" : string.Empty);
                TooltipText = "kind: " + kind + "\nkey: " + SafeText(n.Key, 512) + "\nsignals: " + sigs + (Escalated ? "\n[ESCALATED]" : "");

                if (Circle != null)
                {
                    Circle.Fill = Brush;
                    Circle.Stroke = StrokeBrush;
                    Circle.ToolTip = TooltipText;
                    AutomationProperties.SetName(Circle, AccessibleName);
                    AutomationProperties.SetHelpText(Circle, TooltipText);
                }
                if (Label != null) Label.Text = LabelText;
                if (Sub != null) Sub.Text = SubText;
                if (GlowRing != null)
                {
                    // A node that is not escalated has its glow reset to invisible. An escalated
                    // node only gets the red colour here, and ApplyLayout raises the opacity.
                    var eff = GlowRing.Effect as DropShadowEffect;
                    if (eff != null)
                    {
                        eff.Color = Escalated ? Colors.Red : Colors.Transparent;
                        if (!Escalated) eff.Opacity = 0;
                    }
                }
            }

            public void Pulse()
            {
                if (Circle == null) return;
                // With motion off, any leftover scale is cleared. Otherwise the circle shrinks
                // from 1.4 times to its normal size over 300 ms to mark the new signal.
                if (!DxMotion.Enabled) { Circle.RenderTransform = Transform.Identity; return; }
                var anim = new DoubleAnimation
                {
                    From = 1.4, To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(300)
                };
                var t = new ScaleTransform(1.4, 1.4, Radius, Radius);
                Circle.RenderTransform = t;
                Circle.RenderTransformOrigin = new Point(0.5, 0.5);
                t.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
                t.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
            }

            private static string SafeText(string value, int max)
            {
                // Line breaks become spaces, the text is trimmed, and longer text is cut to max
                // characters including the ellipsis. Example: 300 characters with max 256 give 253
                // plus "...". Null gives an empty string.
                var text = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
                if (text.Length > max)
                    return text.Substring(0, Math.Max(0, max - 3)) + "...";
                return text;
            }
        }
    }
}
