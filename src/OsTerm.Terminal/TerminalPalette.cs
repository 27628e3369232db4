namespace OsTerm.Terminal;

/// <summary>
/// The 256 indexed colours plus the default foreground, background and cursor, each 0xRRGGBB.
/// OSC 4/10/11/12 change it; <see cref="Reset"/> (RIS) returns to the last loaded scheme.
/// </summary>
public sealed class TerminalPalette
{
    private const int Size = 256;

    // xterm's default 16 colours, used until a scheme is loaded.
    private static ReadOnlySpan<uint> XtermAnsi =>
    [
        0x000000, 0xCD0000, 0x00CD00, 0xCDCD00, 0x0000EE, 0xCD00CD, 0x00CDCD, 0xE5E5E5,
        0x7F7F7F, 0xFF0000, 0x00FF00, 0xFFFF00, 0x5C5CFF, 0xFF00FF, 0x00FFFF, 0xFFFFFF,
    ];

    private readonly uint[] _colors = new uint[Size];

    // The scheme as last loaded, so a reset undoes what the remote changed but keeps the user's
    // choice (Load runs only when the scheme changes).
    private readonly uint[] _loaded = new uint[Size];
    private uint _loadedForeground = 0xE5E5E5;
    private uint _loadedBackground;
    private uint _loadedCursor = 0xE5E5E5;

    public TerminalPalette()
    {
        Fill(_loaded, XtermAnsi);
        Reset();
    }

    public uint Foreground { get; set; }

    public uint Background { get; set; }

    public uint Cursor { get; set; }

    public uint this[int index]
    {
        get => _colors[index];
        set => _colors[index] = value & 0xFFFFFF;
    }

    /// <summary>
    /// Load a scheme: colours may come as 0xAARRGGBB (the alpha is dropped); <paramref name="ansi"/>
    /// sets entries 0-15, the rest are the xterm colour cube and grey ramp.
    /// </summary>
    public void Load(uint foreground, uint background, uint cursor, ReadOnlySpan<uint> ansi)
    {
        Fill(_loaded, ansi);
        _loadedForeground = foreground & 0xFFFFFF;
        _loadedBackground = background & 0xFFFFFF;
        _loadedCursor = cursor & 0xFFFFFF;
        Reset();
    }

    /// <summary>Back to the last loaded scheme.</summary>
    public void Reset()
    {
        _loaded.CopyTo(_colors, 0);
        Foreground = _loadedForeground;
        Background = _loadedBackground;
        Cursor = _loadedCursor;
    }

    /// <summary>Copies the current colours into <paramref name="target"/> without allocating (runs every frame).</summary>
    public void CopyTo(TerminalPalette target)
    {
        _colors.CopyTo(target._colors, 0);
        target.Foreground = Foreground;
        target.Background = Background;
        target.Cursor = Cursor;
    }

    private static void Fill(uint[] colors, ReadOnlySpan<uint> ansi)
    {
        var count = Math.Min(16, ansi.Length);
        for (var i = 0; i < 16; i++)
        {
            colors[i] = (i < count ? ansi[i] : XtermAnsi[i]) & 0xFFFFFF;
        }

        // 16-231: the 6x6x6 cube with xterm's levels; 232-255: greys from 8 in steps of 10.
        for (var i = 0; i < 216; i++)
        {
            colors[16 + i] = Level(i / 36) << 16 | Level(i / 6 % 6) << 8 | Level(i % 6);
        }

        for (var i = 0; i < 24; i++)
        {
            var grey = (uint)(8 + i * 10);
            colors[232 + i] = grey << 16 | grey << 8 | grey;
        }
    }

    private static uint Level(int step) => step == 0 ? 0u : (uint)(55 + step * 40);
}
