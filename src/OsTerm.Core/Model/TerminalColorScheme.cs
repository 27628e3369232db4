using System.Collections.Immutable;

namespace OsTerm.Core.Model;

/// <summary>
/// A terminal color scheme. Colors are packed ARGB (<c>0xFFRRGGBB</c>) rather than a color type —
/// keeps this assembly free of UI/graphics dependencies.
/// </summary>
public sealed record TerminalColorScheme
{
    /// <summary>
    /// This is the backing field for Palette's validating init. Because Palette is required, every
    /// initializer runs the check, so a built scheme always holds 16 colours.
    /// </summary>
    private readonly ImmutableArray<uint> _palette;

    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required uint Foreground { get; init; }
    public required uint Background { get; init; }
    /// <summary>ARGB. Some schemes don't define a distinct cursor color — they set this to
    /// <see cref="Foreground"/>, which is exactly what each one's native palette already
    /// says for cursorColor.</summary>
    public required uint Cursor { get; init; }
    /// <summary>The 16 ANSI colors, indices 0–7 normal, 8–15 bright, in the standard order:
    /// black, red, green, yellow, blue, magenta, cyan, white.</summary>
    public required ImmutableArray<uint> Palette
    {
        get => _palette;
        init
        {
            // A default, uninitialised array also fails on this Length read, so it never gets
            // stored.
            if (value.Length != 16)
                throw new ArgumentException($"ANSI palette must have exactly 16 colors (got {value.Length})", nameof(value));
            _palette = value;
        }
    }
}
