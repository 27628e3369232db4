using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace OsTerm.App.Theme;

/// <summary>Icons as elements: Segoe Fluent glyphs, plus drawn shapes the icon font lacks.</summary>
internal static class Icons
{
    public static FrameworkElement Glyph(string glyph, double size, Brush? foreground = null)
    {
        FontIcon icon = new() { Glyph = glyph, FontSize = size };
        // Without an explicit brush the icon inherits the button's foreground.
        if (foreground is not null) icon.Foreground = foreground;
        return icon;
    }

    /// <summary>Two stacked server units.</summary>
    public static FrameworkElement Server(Brush foreground) =>
        Drawn("M3,2.5 H17 V8.5 H3 Z M3,11.5 H17 V17.5 H3 Z M6,5.5 H8 M6,14.5 H8", foreground, fill: false);

    /// <summary>The four-pointed star used for the AI assistant.</summary>
    public static FrameworkElement Sparkle(Brush foreground) =>
        Drawn("M10,1 Q10,10 19,10 Q10,10 10,19 Q10,10 1,10 Q10,10 10,1 Z", foreground, fill: true);

    public static FrameworkElement MoreVertical(double size) =>
        new FontIcon { Glyph = "\u22EE", FontFamily = new FontFamily("Segoe UI"), FontSize = size };

    private static FrameworkElement Drawn(string data, Brush foreground, bool fill) => new Microsoft.UI.Xaml.Shapes.Path
    {
        // The path mini-language is parsed the same way XAML would parse a Data attribute.
        Data = (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), data),
        Stroke = foreground,
        StrokeThickness = 1.5,
        Fill = fill ? foreground : null,
        Width = 20,
        Height = 20,
        Stretch = Stretch.Uniform,
    };
}

/// <summary>Small control factories shared by the window and its panels.</summary>
internal static class Ui
{
    public static Button IconButton(string glyph, string label, Action onClick, double size = 40) =>
        IconButton(Icons.Glyph(glyph, Math.Round(size * 0.4)), label, onClick, size);

    public static Button IconButton(UIElement icon, string label, Action onClick, double size = 40)
    {
        Button button = new()
        {
            Content = icon,
            Width = size,
            Height = size,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(size / 2),
        };
        // Icon-only buttons carry their label as tooltip and as the name screen readers announce.
        ToolTipService.SetToolTip(button, label);
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => onClick();
        return Flat(button, OsanTheme.Transparent, OsanTheme.Current.SurfaceContainerHigh, OsanTheme.Current.OnSurfaceVariant);
    }

    /// <summary>
    /// Restyles a button-like control as a borderless surface. The default style reads its
    /// brushes from resources per visual state, so the state keys are overridden, not just Background.
    /// </summary>
    public static T Flat<T>(T control, Brush background, Brush hoverBackground, Brush foreground) where T : Control
    {
        control.Background = background;
        control.Foreground = foreground;
        control.BorderThickness = new Thickness(0);
        control.Resources["ButtonBackground"] = background;
        control.Resources["ButtonBackgroundPointerOver"] = hoverBackground;
        control.Resources["ButtonBackgroundPressed"] = hoverBackground;
        control.Resources["ButtonForeground"] = foreground;
        control.Resources["ButtonForegroundPointerOver"] = foreground;
        control.Resources["ButtonForegroundPressed"] = foreground;
        control.Resources["ButtonBorderBrushPointerOver"] = OsanTheme.Transparent;
        control.Resources["ButtonBorderBrushPressed"] = OsanTheme.Transparent;
        return control;
    }

    public static FrameworkElement SectionHeader(string text) => new TextBlock
    {
        Text = text,
        FontSize = 14,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        Foreground = OsanTheme.Current.Primary,
        Margin = new Thickness(16, 16, 16, 8),
    };

    public static FrameworkElement Divider() => new Border
    {
        Height = 1,
        Margin = new Thickness(16, 8, 16, 8),
        Background = OsanTheme.Current.OutlineVariant,
    };
}
