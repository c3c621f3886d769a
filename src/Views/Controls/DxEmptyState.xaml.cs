/*
 * Empty-state user control whose glyph, headline, body text and action content are dependency
 * properties that markup can bind or style; the visual layout comes from the XAML loaded by
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace Quarivio.Views.Controls
{
    public partial class DxEmptyState : UserControl
    {
        /// <summary>
        /// Glyph falls back to a fixed icon-font character when no value is set. Headline and Body
        /// fall back to empty strings, so an unset field holds no text.
        /// </summary>
        public static readonly DependencyProperty GlyphProperty =
            DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(DxEmptyState), new PropertyMetadata("\uE73E"));
        public static readonly DependencyProperty HeadlineProperty =
            DependencyProperty.Register(nameof(Headline), typeof(string), typeof(DxEmptyState), new PropertyMetadata(""));
        public static readonly DependencyProperty BodyProperty =
            DependencyProperty.Register(nameof(Body), typeof(string), typeof(DxEmptyState), new PropertyMetadata(""));
        public static readonly DependencyProperty ActionContentProperty =
            DependencyProperty.Register(nameof(ActionContent), typeof(object), typeof(DxEmptyState), new PropertyMetadata(null));

        public string Glyph
        {
            get => (string)GetValue(GlyphProperty);
            set => SetValue(GlyphProperty, value);
        }
        public string Headline
        {
            get => (string)GetValue(HeadlineProperty);
            set => SetValue(HeadlineProperty, value);
        }
        public string Body
        {
            get => (string)GetValue(BodyProperty);
            set => SetValue(BodyProperty, value);
        }
        /// <summary>
        /// ActionContent is typed object and defaults to null, so any element or content object can
        /// be placed in this slot, and leaving it unset puts nothing there.
        /// </summary>
        public object ActionContent
        {
            get => GetValue(ActionContentProperty);
            set => SetValue(ActionContentProperty, value);
        }

        public DxEmptyState()
        {
            InitializeComponent();
        }
    }
}
