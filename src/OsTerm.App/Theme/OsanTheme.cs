using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace OsTerm.App.Theme;

/// <summary>
/// The "Osan" palette: Material 3 style surface and accent brushes for the window chrome. The
/// terminal draws its own colours from the scheme; this only paints what sits around it.
/// </summary>
internal sealed class OsanTheme
{
    private OsanTheme(bool dark)
    {
        // Dark and light tones of the same palette, so the chrome matches the WinUI controls,
        // which follow the system theme.
        Background = Solid(dark ? 0x111318u : 0xF9F9FFu);
        Surface = Solid(dark ? 0x191C20u : 0xF3F3FAu);
        SurfaceContainer = Solid(dark ? 0x1D2024u : 0xEDEDF4u);
        SurfaceContainerHigh = Solid(dark ? 0x282A2Fu : 0xE7E8EEu);
        OnSurface = Solid(dark ? 0xE2E2E9u : 0x191C20u);
        OnSurfaceVariant = Solid(dark ? 0xC4C6D0u : 0x44474Eu);
        Outline = Solid(dark ? 0x8E9099u : 0x74777Fu);
        OutlineVariant = Solid(dark ? 0x44474Eu : 0xC4C6D0u);
        Primary = Solid(dark ? 0xA8C8FFu : 0x3B5F90u);
        PrimaryContainer = Solid(dark ? 0x224876u : 0xD5E3FFu);
        OnPrimaryContainer = Solid(dark ? 0xD5E3FFu : 0x001B3Cu);
        Error = Solid(dark ? 0xFFB4ABu : 0xBA1A1Au);
        StateConnected = Solid(dark ? 0x7DDC8Au : 0x2E7D32u);
        StateConnecting = Solid(dark ? 0xF2C46Bu : 0xB26A00u);
    }

    /// <summary>The palette for the theme the application runs in; read once, after the App exists.</summary>
    public static OsanTheme Current { get; } =
        new(Microsoft.UI.Xaml.Application.Current?.RequestedTheme != ApplicationTheme.Light);

    public static Brush Transparent { get; } = new SolidColorBrush(Colors.Transparent);
    public static FontFamily Mono { get; } = new("Cascadia Mono, Consolas");

    public Brush Background { get; }
    public Brush Surface { get; }
    public Brush SurfaceContainer { get; }
    public Brush SurfaceContainerHigh { get; }
    public Brush OnSurface { get; }
    public Brush OnSurfaceVariant { get; }
    public Brush Outline { get; }
    public Brush OutlineVariant { get; }
    public Brush Primary { get; }
    public Brush PrimaryContainer { get; }
    public Brush OnPrimaryContainer { get; }
    public Brush Error { get; }
    public Brush StateConnected { get; }
    public Brush StateConnecting { get; }

    /// <summary>Paints the title bar in the surface colours so it does not stand out as a grey strip.</summary>
    public void ApplyTitleBar(AppWindowTitleBar bar)
    {
        Color surface = ((SolidColorBrush)Background).Color;
        Color text = ((SolidColorBrush)OnSurface).Color;
        Color hover = ((SolidColorBrush)SurfaceContainerHigh).Color;
        bar.BackgroundColor = surface;
        bar.InactiveBackgroundColor = surface;
        bar.ForegroundColor = text;
        bar.ButtonBackgroundColor = surface;
        bar.ButtonInactiveBackgroundColor = surface;
        bar.ButtonForegroundColor = text;
        bar.ButtonHoverBackgroundColor = hover;
        bar.ButtonHoverForegroundColor = text;
        bar.ButtonPressedBackgroundColor = hover;
    }

    private static SolidColorBrush Solid(uint rgb) =>
        new(Color.FromArgb(0xFF, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
}
