namespace OsTerm.Core.Model;

/// <summary>A terminal's size in cells, with the pixel size that SSH and ConPTY pass on when known.</summary>
public readonly record struct TerminalSize(int Columns, int Rows, int PixelWidth = 0, int PixelHeight = 0)
{
    /// <summary>The size used before the first layout.</summary>
    public static readonly TerminalSize Default = new(80, 24);

    /// <summary>The largest side a pseudo-console takes (its COORD is a short), and far above any screen.</summary>
    public const int MaxCells = short.MaxValue;

    /// <summary>Within what the emulator accepts (at least 2 columns and 1 row, as Terminal clamps),
    /// so that callers comparing sizes compare what will really be used.</summary>
    public TerminalSize Clamped() => new(
        Math.Clamp(Columns, 2, MaxCells),
        Math.Clamp(Rows, 1, MaxCells),
        Math.Max(PixelWidth, 0),
        Math.Max(PixelHeight, 0));
}
