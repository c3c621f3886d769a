/*
 * Page header user control that exposes title, subtitle, kicker, glyph and action content as
 * dependency properties. When the header is narrow, the size-change handler moves its action slot
 * below the title row, and it puts the slot back when the header widens again.
 */
using System.Windows;
using System.Windows.Controls;

namespace Quarivio.Views.Controls
{
    public partial class DxPageHeader : UserControl
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(DxPageHeader), new PropertyMetadata(""));
        public static readonly DependencyProperty SubtitleProperty =
            DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(DxPageHeader), new PropertyMetadata(""));
        /// <summary>
        /// Kicker falls back to the text OVERVIEW, so a header that never sets it still carries
        /// that label. Title and Subtitle fall back to empty strings.
        /// </summary>
        public static readonly DependencyProperty KickerProperty =
            DependencyProperty.Register(nameof(Kicker), typeof(string), typeof(DxPageHeader), new PropertyMetadata("OVERVIEW"));
        public static readonly DependencyProperty GlyphProperty =
            DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(DxPageHeader), new PropertyMetadata("\uE946"));
        public static readonly DependencyProperty ActionContentProperty =
            DependencyProperty.Register(nameof(ActionContent), typeof(object), typeof(DxPageHeader), new PropertyMetadata(null));

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }
        public string Subtitle
        {
            get => (string)GetValue(SubtitleProperty);
            set => SetValue(SubtitleProperty, value);
        }
        public string Kicker
        {
            get => (string)GetValue(KickerProperty);
            set => SetValue(KickerProperty, value);
        }
        public string Glyph
        {
            get => (string)GetValue(GlyphProperty);
            set => SetValue(GlyphProperty, value);
        }
        public object ActionContent
        {
            get => GetValue(ActionContentProperty);
            set => SetValue(ActionContentProperty, value);
        }

        public DxPageHeader()
        {
            InitializeComponent();
        }

        private void HeaderGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A width of 0, as before the first layout pass, counts as wide, and any width below
            // 760 counts as narrow. Example: at 500 the slot moves to row 1, column 0, spans three
            // columns and is left-aligned with a 60 px indent. At 900 it stays in row 0, column 2,
            // right-aligned with 24 px of left spacing.
            var narrow = e.NewSize.Width > 0 && e.NewSize.Width < 760;
            // All five placement settings are written on every resize, so crossing the threshold
            // in either direction always leaves a consistent layout.
            Grid.SetRow(ActionSlot, narrow ? 1 : 0);
            Grid.SetColumn(ActionSlot, narrow ? 0 : 2);
            Grid.SetColumnSpan(ActionSlot, narrow ? 3 : 1);
            ActionSlot.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            ActionSlot.Margin = narrow
                ? new Thickness(60, 14, 0, 0)
                : new Thickness(24, 0, 0, 0);
        }
    }
}
