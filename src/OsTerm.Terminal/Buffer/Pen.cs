namespace OsTerm.Terminal.Buffer;

/// <summary>The current drawing style that new cells are written with.</summary>
internal struct Pen
{
    /// <summary>
    /// Mirrors Cell's style fields. Cell.Blank takes only Background from it.
    /// </summary>
    public TerminalColor Foreground;

    public TerminalColor Background;

    public CellAttributes Attributes;

    public ushort LinkId;
}
