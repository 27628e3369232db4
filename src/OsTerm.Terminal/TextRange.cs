namespace OsTerm.Terminal;

/// <summary>A stream of cells from <paramref name="Start"/> to <paramref name="End"/>, both inclusive.</summary>
public readonly record struct TextRange(TextPosition Start, TextPosition End)
{
    /// <summary>The range between two positions in either order: a drag may run upward from its anchor.</summary>
    public static TextRange Between(TextPosition a, TextPosition b) => a <= b ? new(a, b) : new(b, a);

    public bool Contains(TextPosition position) => position >= Start && position <= End;
}
