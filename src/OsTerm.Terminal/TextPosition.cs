namespace OsTerm.Terminal;

/// <summary>
/// A cell in the whole text: <paramref name="Line"/> counts from the oldest line scrollback ever
/// kept (see <see cref="Terminal.ViewRowToLine"/>). Not clamped: Find uses -1 and
/// <see cref="int.MaxValue"/> as column sentinels.
/// </summary>
public readonly record struct TextPosition(long Line, int Column) : IComparable<TextPosition>
{
    /// <summary>Reading order: line first, then column.</summary>
    public int CompareTo(TextPosition other)
        => Line != other.Line ? Line.CompareTo(other.Line) : Column.CompareTo(other.Column);

    public static bool operator <=(TextPosition a, TextPosition b) => a.CompareTo(b) <= 0;

    public static bool operator >=(TextPosition a, TextPosition b) => a.CompareTo(b) >= 0;
}
