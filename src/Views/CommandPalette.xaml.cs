/*
 * Implements a searchable command launcher window. Callers register Command objects; typed text
 * filters and ranks them with a case-insensitive fuzzy scorer, and the matches are rebuilt as
 * clickable rows in ResultsList. Selection is one index into _filteredCommands that the arrow
 * keys, mouse hover and each row's Tag all set, and the rows mirror that index because they are
 * added in list order. Enter or a click closes the window with a short fade and scale animation
 * and only then runs the chosen command's Action. Escape or losing activation closes it without
 * running anything, and a flag keeps the close from starting twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Quarivio.Views
{
    /// <summary>
    /// Plain data for one palette entry. Name and Description are both searched, Icon is drawn as a
    /// stroked 18-pixel path, Shortcut is only displayed as text, and Action is invoked after the
    /// palette has closed.
    /// </summary>
    public class Command
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Geometry Icon { get; set; }
        public string Shortcut { get; set; }
        public Action Action { get; set; }
    }

    public partial class CommandPalette : Window
    {
        /// <summary>
        /// Every accepted command in registration order; Filter reads it and never changes it.
        /// </summary>
        private readonly List<Command> _allCommands = new List<Command>();
        /// <summary>
        /// Current matches in display order; its indexes match both the ResultsList rows and the
        /// index stored in each row's Tag.
        /// </summary>
        private List<Command> _filteredCommands = new List<Command>();
        /// <summary>
        /// Index into _filteredCommands of the highlighted row; Filter resets it to 0 and the arrow
        /// keys clamp it to the list's bounds.
        /// </summary>
        private int _selectedIndex = 0;
        /// <summary>
        /// Set by the first CloseWithAnimation call so that later calls from Escape, deactivation
        /// or Enter return at once.
        /// </summary>
        private bool _closing = false;

        public CommandPalette()
        {
            InitializeComponent();
            Quarivio.Themes.WindowBounds.Attach(this);
            // Focus, initial filtering and the entrance animation wait for Loaded, when SearchBox
            // and the other named elements are in the live tree.
            Loaded += CommandPalette_Loaded;
        }

        /// <summary>
        /// Entries without a usable Name are dropped. The displayed list is rebuilt only in Filter,
        /// so a command registered after the window has loaded appears only with the next text
        /// change.
        /// </summary>
        public void RegisterCommand(Command cmd)
        {
            if (cmd == null || string.IsNullOrWhiteSpace(cmd.Name)) return;
            _allCommands.Add(cmd);
        }

        private void CommandPalette_Loaded(object sender, RoutedEventArgs e)
        {
            SearchBox.Focus();
            Keyboard.Focus(SearchBox);
            // An empty query lists all registered commands in registration order and selects the
            // first.
            Filter(string.Empty);
            AnimateIn();
        }

        private void AnimateIn()
        {
            var dur = TimeSpan.FromMilliseconds(220);
            var fade = new DoubleAnimation(0, 1, new Duration(dur))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // The window fades in from transparent while the root scale grows from 96% to full
            // size; BackEase with amplitude 0.25 overshoots slightly past 1.0 before settling.
            BeginAnimation(OpacityProperty, fade);

            var scaleIn = new DoubleAnimation(0.96, 1.0, new Duration(TimeSpan.FromMilliseconds(240)))
            {
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.25 }
            };
            // One animation instance drives both axes so the scale stays uniform.
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleIn);
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleIn);

            // The backdrop stops at 0.55 opacity rather than 1, leaving it semi-transparent.
            var backdropFade = new DoubleAnimation(0, 0.55, new Duration(TimeSpan.FromMilliseconds(220)));
            BackdropBorder.BeginAnimation(OpacityProperty, backdropFade);
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder shows only while the box is empty. A whitespace-only query hides it
            // yet still lists every command, because Filter treats whitespace as no query.
            PlaceholderText.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            Filter(SearchBox.Text);
        }

        private void Filter(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                _filteredCommands = _allCommands.ToList();
            }
            else
            {
                // Each command gets the better of its name and description scores; a score of 0
                // means no match and drops it.
                var scored = new List<Tuple<Command, int>>();
                foreach (var c in _allCommands)
                {
                    int score = FuzzyScore(c.Name, query);
                    if (c.Description != null)
                    {
                        int descScore = FuzzyScore(c.Description, query);
                        if (descScore > score) score = descScore;
                    }
                    if (score > 0)
                    {
                        scored.Add(Tuple.Create(c, score));
                    }
                }
                // OrderByDescending is stable, so commands with equal scores keep registration
                // order.
                _filteredCommands = scored.OrderByDescending(s => s.Item2).Select(s => s.Item1).ToList();
            }
            // Selection returns to the top match after every filter change.
            _selectedIndex = 0;
            RenderResults();
        }

        /// <summary>
        /// Returns 0 for no match. A contiguous case-insensitive occurrence scores 1000 minus its
        /// start index, so "op" scores 1000 in "Open" and 998 in "Stop".
        /// </summary>
        private int FuzzyScore(string text, string query)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(query)) return 0;
            string ltext = text.ToLowerInvariant();
            string lquery = query.ToLowerInvariant();

            if (ltext.Contains(lquery)) return 1000 - ltext.IndexOf(lquery);

            // Otherwise each query character must be found in order further along the text, and
            // each match adds 10 plus 3 per directly preceding consecutive match. Query "abd" on
            // "abcd": a=10, b=13, c breaks the run, d=10, total 33.
            int score = 0;
            int ti = 0;
            int consecutive = 0;
            foreach (char qc in lquery)
            {
                bool found = false;
                while (ti < ltext.Length)
                {
                    if (ltext[ti] == qc)
                    {
                        score += 10 + consecutive * 3;
                        consecutive++;
                        ti++;
                        found = true;
                        break;
                    }
                    else consecutive = 0;
                    ti++;
                }
                // A query character with no later occurrence makes the whole text a non-match.
                if (!found) return 0;
            }
            return score;
        }

        private void RenderResults()
        {
            // Rows are rebuilt from scratch on every filter, so each row's Tag and handlers refer
            // to the current list.
            ResultsList.Items.Clear();
            // The placeholder Border has no click or hover handlers, so it can't be selected or
            // executed.
            if (_filteredCommands.Count == 0)
            {
                ResultCountText.Text = "No results";
                var empty = new Border { Padding = new Thickness(20, 28, 20, 28) };
                var emptyText = new TextBlock
                {
                    Text = "No matching commands",
                    Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x7A, 0x99)),
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 13,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                empty.Child = emptyText;
                ResultsList.Items.Add(empty);
                return;
            }

            // For example, a count of 1 gives "1 result" and 3 gives "3 results".
            ResultCountText.Text = _filteredCommands.Count + (_filteredCommands.Count == 1 ? " result" : " results");

            for (int i = 0; i < _filteredCommands.Count; i++)
            {
                var cmd = _filteredCommands[i];
                var row = BuildResultRow(cmd, i);
                ResultsList.Items.Add(row);
            }
        }

        /// <summary>
        /// Builds a three-column row: icon tile, name with optional description, and optional
        /// shortcut badge. Tag holds the row's index, which the handlers copy into _selectedIndex.
        /// </summary>
        private Border BuildResultRow(Command cmd, int index)
        {
            var row = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 2, 0, 2),
                Cursor = Cursors.Hand,
                Background = index == _selectedIndex
                    ? new SolidColorBrush(Color.FromRgb(0x1A, 0x2A, 0x48))
                    : Brushes.Transparent,
                Tag = index
            };

            // Clicking selects this row and runs it, while hovering only moves the highlight, so
            // keyboard and mouse share one selection.
            row.MouseLeftButtonUp += (s, e) =>
            {
                _selectedIndex = (int)row.Tag;
                ExecuteSelected();
            };
            row.MouseEnter += (s, e) =>
            {
                _selectedIndex = (int)row.Tag;
                RefreshRowSelection();
            };

            var grid = new Grid();
            // The auto-sized outer columns fit the icon tile and the badge, and the star column
            // takes the remaining width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var iconBorder = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x23, 0x38)),
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            // Without an Icon the tile stays an empty rounded square, which keeps names aligned
            // across rows.
            if (cmd.Icon != null)
            {
                var icon = new Path
                {
                    Data = cmd.Icon,
                    Stroke = new SolidColorBrush(Color.FromRgb(0x42, 0xA5, 0xF5)),
                    StrokeThickness = 1.7,
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    Fill = Brushes.Transparent,
                    Width = 18,
                    Height = 18,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                iconBorder.Child = icon;
            }
            Grid.SetColumn(iconBorder, 0);
            grid.Children.Add(iconBorder);

            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textStack.Children.Add(new TextBlock
            {
                Text = cmd.Name,
                Foreground = new SolidColorBrush(Color.FromRgb(0xEE, 0xF2, 0xFF)),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 14,
                FontWeight = FontWeights.Medium
            });
            if (!string.IsNullOrWhiteSpace(cmd.Description))
            {
                textStack.Children.Add(new TextBlock
                {
                    Text = cmd.Description,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x7A, 0x99)),
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 11,
                    Margin = new Thickness(0, 2, 0, 0)
                });
            }
            Grid.SetColumn(textStack, 1);
            grid.Children.Add(textStack);

            if (!string.IsNullOrWhiteSpace(cmd.Shortcut))
            {
                var shortcutBorder = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(0x0F, 0x16, 0x28)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0x1E, 0x2D, 0x4A)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(8, 3, 8, 3),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = cmd.Shortcut,
                        Foreground = new SolidColorBrush(Color.FromRgb(0x8B, 0x9A, 0xBB)),
                        FontFamily = new FontFamily("Segoe UI"),
                        FontSize = 11
                    }
                };
                Grid.SetColumn(shortcutBorder, 2);
                grid.Children.Add(shortcutBorder);
            }

            row.Child = grid;
            return row;
        }

        private void RefreshRowSelection()
        {
            // Only backgrounds change here; rows are not rebuilt, so hovering keeps their handlers
            // and the scroll position.
            for (int i = 0; i < ResultsList.Items.Count; i++)
            {
                if (ResultsList.Items[i] is Border b)
                {
                    // The highlight color matches the one BuildResultRow sets, so rebuilt and
                    // refreshed rows look the same.
                    b.Background = i == _selectedIndex
                        ? new SolidColorBrush(Color.FromRgb(0x1A, 0x2A, 0x48))
                        : Brushes.Transparent;
                }
            }
            ScrollSelectedIntoView();
        }

        private void ScrollSelectedIntoView()
        {
            // Skips an index outside the rendered items.
            if (_selectedIndex < 0 || _selectedIndex >= ResultsList.Items.Count) return;
            object item = ResultsList.Items[_selectedIndex];
            (item as FrameworkElement)?.BringIntoView();
        }

        private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown runs before the text box handles the key, and marking it handled
            // keeps arrows, Enter and Escape from acting on the text. Up and Down clamp at the
            // ends instead of wrapping.
            if (e.Key == Key.Down)
            {
                if (_filteredCommands.Count > 0)
                {
                    _selectedIndex = Math.Min(_selectedIndex + 1, _filteredCommands.Count - 1);
                    RefreshRowSelection();
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                if (_filteredCommands.Count > 0)
                {
                    _selectedIndex = Math.Max(_selectedIndex - 1, 0);
                    RefreshRowSelection();
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                ExecuteSelected();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CloseWithAnimation();
                e.Handled = true;
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Handles Escape when it bubbles to the window, for example while SearchBox doesn't
            // have focus; inside SearchBox the preview handler has already marked it handled.
            if (e.Key == Key.Escape)
            {
                CloseWithAnimation();
                e.Handled = true;
            }
        }

        private void ExecuteSelected()
        {
            // Returns without closing when nothing is selected, for example when the list is
            // empty.
            if (_selectedIndex < 0 || _selectedIndex >= _filteredCommands.Count) return;
            var cmd = _filteredCommands[_selectedIndex];
            CloseWithAnimation(() =>
            {
                // The command runs only after the window has closed, and any exception it throws
                // is caught and discarded inside the animation's Completed handler.
                try { cmd.Action?.Invoke(); } catch { }
            });
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // Clicking elsewhere or switching windows closes the palette without running a
            // command.
            CloseWithAnimation();
        }

        private void CloseWithAnimation(Action onClosed = null)
        {
            if (_closing) return;
            _closing = true;
            // Fading from the current Opacity avoids a jump if closing starts partway through the
            // entrance fade.
            var fade = new DoubleAnimation(Opacity, 0, new Duration(TimeSpan.FromMilliseconds(150)))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            // Close is called in Completed, so the window stays open for the 150 ms exit
            // animation, and onClosed runs after Close.
            fade.Completed += (s, e) =>
            {
                Close();
                onClosed?.Invoke();
            };
            BeginAnimation(OpacityProperty, fade);

            var scaleOut = new DoubleAnimation(1.0, 0.96, new Duration(TimeSpan.FromMilliseconds(150)))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleOut);
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleOut);
        }
    }
}
