/*
 * Builds the wizard's shared visual pieces in code: a palette of frozen solid brushes and a font,
 * plus factory methods for text labels, elevated cards, pill badges, primary and secondary buttons
 * and a dashed frame. Labels and cards default to the palette's text, card and line brushes unless
 * the caller passes others. Both button kinds replace WPF's default look with a ControlTemplate
 * built in ButtonTemplate, whose triggers swap the border background on hover and when disabled.
 * Each call returns a new element, so one result can be placed in only one parent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using EtsReference.Format;
using SeldeVio.Ets;

namespace SeldeVio.Ui
{
    /// <summary>
    /// The building blocks of the wizard: the shared brushes, the cards, the badges, the primary and
    /// secondary buttons and the dashed frame. Every brush is frozen.
    /// </summary>
    internal static class Widgets
    {
        /// <summary>
        /// Also painted behind the rendered page by UiRenderer.
        /// </summary>
        public static readonly Brush Background = Frozen("#F3F4F6");
        /// <summary>The page card: white, subtly elevated.</summary>
        public static readonly Brush Card = Frozen("#FFFFFF");
        public static readonly Brush Line = Frozen("#E2E5EA");
        public static readonly Brush Text = Frozen("#1F2937");
        public static readonly Brush Muted = Frozen("#6B7280");
        public static readonly Brush Accent = Frozen("#2563EB");
        public static readonly Brush AccentSoft = Frozen("#EFF4FF");
        public static readonly Brush Ok = Frozen("#15803D");
        public static readonly Brush OkSoft = Frozen("#ECFDF3");
        public static readonly Brush Warn = Frozen("#B45309");
        public static readonly Brush WarnSoft = Frozen("#FFF7E6");
        public static readonly Brush Error = Frozen("#B91C1C");
        public static readonly Brush ErrorSoft = Frozen("#FEF2F2");
        public static readonly FontFamily Font = new FontFamily("Segoe UI");

        /// <summary>
        /// Frozen brushes are read-only and can be used from any thread, including the separate STA
        /// thread that hosts an export.
        /// </summary>
        private static Brush Frozen(string color)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Defaults to 13 pt, normal weight, the palette's text brush and wrapping text.
        /// </summary>
        public static TextBlock Label(string text, double size = 13, bool bold = false, Brush brush = null, bool wrap = true)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = size,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = brush ?? Text,
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                FontFamily = Font,
            };
        }

        /// <summary>
        /// The bottom margin of 12 spaces cards that are stacked one under another.
        /// </summary>
        public static Border CardOf(UIElement child, Brush background = null, Brush border = null, double padding = 16)
        {
            return new Border
            {
                Background = background ?? Card,
                BorderBrush = border ?? Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(padding),
                Margin = new Thickness(0, 0, 0, 12),
                Child = child,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 8,
                    ShadowDepth = 1,
                    Opacity = 0.06,
                    Color = Colors.Black,
                },
            };
        }

        /// <summary>A small pill; the colors are the caller's.</summary>
        public static Border Badge(string text, Brush foreground, Brush background)
        {
            // The left margin of 8 separates the pill from whatever precedes it on the same line.
            return new Border
            {
                Background = background,
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = Label(text, 11, true, foreground, false),
            };
        }

        /// <summary>
        /// The template's border paints the brushes given to ButtonTemplate, so the Background set
        /// here does not change what is drawn; only Padding is passed through to the template.
        /// </summary>
        public static Button Primary(string text)
        {
            return new Button
            {
                Content = text,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                Background = Accent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(22, 9, 22, 9),
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Left,
                Template = ButtonTemplate(Accent, Frozen("#1D4ED8"), Frozen("#9CA3AF"), 8),
            };
        }

        public static Button Secondary(string text)
        {
            return new Button
            {
                Content = text,
                FontSize = 13,
                Foreground = Text,
                Background = Card,
                BorderBrush = Line,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 6, 14, 6),
                Cursor = Cursors.Hand,
                Template = ButtonTemplate(Card, Frozen("#F3F4F6"), Frozen("#F9FAFB"), 8, Line),
            };
        }

        /// <summary>
        /// A full ControlTemplate (border + content) with hover/disabled triggers: WPF's default button
        /// colors are off-brand and its disabled state is easy to miss.
        /// </summary>
        private static ControlTemplate ButtonTemplate(Brush normal, Brush hover, Brush disabled, double radius, Brush border = null)
        {
            // Padding is the only button property bound into the template; corner radius, brushes
            // and border thickness are fixed values.
            var template = new ControlTemplate(typeof(Button));
            var root = new FrameworkElementFactory(typeof(Border), "root");
            root.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            root.SetValue(Border.BackgroundProperty, normal);
            root.SetValue(Border.BorderBrushProperty, border ?? Brushes.Transparent);
            // A border brush gives a 1-pixel outline; without one the outline is 0 and
            // transparent.
            root.SetValue(Border.BorderThicknessProperty, new Thickness(border != null ? 1 : 0));
            root.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            root.AppendChild(content);
            template.VisualTree = root;
            // Setters name "root", so they change the Border's background and not the button's own
            // Background.
            var hovered = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            hovered.Setters.Add(new Setter(Border.BackgroundProperty, hover, "root"));
            template.Triggers.Add(hovered);
            // Added after the hover trigger, so when both conditions hold the disabled background
            // wins.
            var disabledTrigger = new Trigger { Property = Button.IsEnabledProperty, Value = false };
            disabledTrigger.Setters.Add(new Setter(Border.BackgroundProperty, disabled, "root"));
            template.Triggers.Add(disabledTrigger);
            return template;
        }

        /// <summary>A dashed, rounded frame that lets clicks pass through.</summary>
        public static System.Windows.Shapes.Rectangle DashedFrame(Brush stroke)
        {
            // Dash values are multiples of the stroke thickness: 5 and 4 times 1.5 give 7.5-pixel
            // dashes with 6-pixel gaps.
            return new System.Windows.Shapes.Rectangle
            {
                RadiusX = 10,
                RadiusY = 10,
                Stroke = stroke,
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 5, 4 },
                Fill = Brushes.Transparent,
                IsHitTestVisible = false,
            };
        }
    }
}
