/*
 * Supplies the dark theme as frozen brushes and a font, plus factory methods that build the styled
 * text, buttons, check boxes, cards, glow effects and progress bar the setup windows use. Each
 * factory call returns a fresh control, while the brushes and the logo image are frozen and can be
 * shared. RoundWindow defers its DWM call to SourceInitialized, because only then does the window
 * have a handle, and it logs failures instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace EmberSetup
{
    /// <summary>
    /// The dark theme and the small building blocks the setup windows are made of.
    /// </summary>
    public static class WidgetFactory
    {
        // The colours sit between the side bar gradient (#3A0F1F to #120E18) and the accent glow #FA1E4E.
        public static readonly SolidColorBrush Background = Hex("#16121C");
        /// <summary>
        /// Panel fills cards, secondary buttons and the progress bar's track. Line draws their
        /// borders and the window frame.
        /// </summary>
        public static readonly SolidColorBrush Panel = Hex("#211A29");
        public static readonly SolidColorBrush Line = Hex("#33293D");
        public static readonly SolidColorBrush Text = Hex("#F4EEF2");
        public static readonly SolidColorBrush DimBrush = Hex("#B9AEBA");
        public static readonly SolidColorBrush Faint = Hex("#7D7283");
        /// <summary>
        /// Accent fills primary buttons, colours the progress bar and heads the list of changes.
        /// </summary>
        public static readonly SolidColorBrush Accent = Hex("#FA1E4E");
        public static readonly SolidColorBrush AccentSoft = Hex("#4A1626");
        public static readonly SolidColorBrush Good = Hex("#4CD68A");
        public static readonly SolidColorBrush Warn = Hex("#FFB547");

        /// <summary>
        /// Segoe UI Emoji comes second so the emoji in the jokes and titles are drawn too.
        /// </summary>
        public static readonly FontFamily Font = new FontFamily("Segoe UI, Segoe UI Emoji");

        /// <summary>
        /// The brush is frozen, so it can be shared by styles and templates.
        /// </summary>
        public static SolidColorBrush Hex(string hex)
        {
            // ColorConverter parses the #RRGGBB form used here. These brushes are static field
            // initializers, so a string it cannot parse would make the type's initialization fail.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // A frozen brush cannot change, so one instance can serve every control and thread.
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Without a margin the text is a paragraph with a gap of 12 below it.
        /// </summary>
        public static TextBlock Txt(string text, double size, bool bold, Brush foreground = null, Thickness? margin = null)
        {
            // A null foreground falls back to the Text brush. Wrapping is always on, so long lines
            // break inside their container instead of being cut off.
            return new TextBlock
            {
                Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = foreground ?? Text, Margin = margin ?? new Thickness(0, 0, 0, 12),
                TextWrapping = TextWrapping.Wrap
            };
        }

        public static Button Btn(string text, bool primary, RoutedEventHandler click)
        {
            // The template is built in code: a Border named Bd whose background, border brush,
            // border thickness and padding are bound to the button's own values, so the properties
            // set below show through. It has 8-pixel corners and a centred ContentPresenter
            // inside.
            var border = new FrameworkElementFactory(typeof(Border), "Bd");
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);

            // Replacing the template drops the default button chrome. Hover and disabled feedback
            // then come only from these opacity triggers: 0.85 under the mouse and 0.4 when
            // disabled.
            var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85));
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4));
            template.Triggers.Add(hover);
            template.Triggers.Add(disabled);

            // Primary buttons get the accent fill, white semi-bold text and an accent border.
            // Secondary ones get the panel fill, normal text and a Line border.
            var b = new Button
            {
                Content = text, Template = template, FontSize = 14, FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal,
                Background = primary ? Accent : Panel, Foreground = primary ? Brushes.White : Text,
                BorderBrush = primary ? Accent : Line, BorderThickness = new Thickness(1),
                Padding = new Thickness(22, 10, 22, 10), MinWidth = 120, Cursor = Cursors.Hand
            };
            // The caller's handler is attached here, so a button gets its action at creation.
            b.Click += click;
            return b;
        }

        public static CheckBox Check(string text, bool isChecked)
        {
            return new CheckBox
            {
                Content = text, IsChecked = isChecked, Foreground = Text, FontSize = 13.5,
                Margin = new Thickness(0, 0, 0, 10), Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// The default margin is a zero Thickness, so a card without a margin sits flush in its
        /// parent.
        /// </summary>
        public static Border Card(UIElement child, Thickness margin = default)
        {
            return new Border
            {
                Child = child, Margin = margin, Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(18, 14, 18, 14)
            };
        }

        public static DropShadowEffect Glow(Color color, double radius)
        {
            // ShadowDepth 0 centres the shadow under the element, so it shows as an even glow on
            // all sides.
            return new DropShadowEffect { Color = color, BlurRadius = radius, ShadowDepth = 0, Opacity = 0.8 };
        }

        /// <summary>
        /// The logo from the resource logo.png, or null where it cannot be loaded.
        /// </summary>
        public static ImageSource Logo()
        {
            try
            {
                // The pack URI names the HuanSetup assembly. Any load failure returns null, which
                // UpdateWindow checks before setting the icon.
                var img = new BitmapImage(new Uri("pack://application:,,,/HuanSetup;component/logo.png"));
                // Freezing lets the one image be used across threads and windows.
                img.Freeze();
                return img;
            }
            catch { return null; }
        }

        /// <summary>
        /// Asks Windows 11 for rounded corners once the window has its handle; older Windows refuse
        /// the attribute, which is ignored.
        /// </summary>
        public static void RoundWindow(Window window)
        {
            // The handle exists only from SourceInitialized on, which is why the call is deferred
            // to that event.
            window.SourceInitialized += delegate
            {
                try
                {
                    // The value goes by ref because the API takes a pointer to it, with its size
                    // as the last argument.
                    int round = DWMWCP_ROUND;
                    // The returned HRESULT is not examined. Only exceptions, such as a missing
                    // dwmapi.dll, reach the catch and are logged.
                    DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, DWMWA_WINDOW_CORNER_PREFERENCE,
                        ref round, sizeof(int));
                }
                catch (Exception ex) { Setup.Log("Runde Ecken: " + ex.Message); }
            };
        }

        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// The progress bar; Value runs from 0 to 1.
        /// </summary>
        public sealed class Bar : ProgressBar
        {
            /// <summary>
            /// The 0 to 1 range matches the fractions that Setup.Install reports through
            /// UpdateWindow.Report.
            /// </summary>
            public Bar()
            {
                Minimum = 0; Maximum = 1; Height = 8;
                Foreground = Accent; Background = Panel; BorderThickness = new Thickness(0);
            }
        }
    }
}
